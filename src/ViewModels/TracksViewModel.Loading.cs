/*
 * Loading part of TracksViewModel. It reads the user's tracks from TrackController, decodes their
 * images and refills ListTracks on the main thread, then sets HasCustom and Data.
 */
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Layouts;
using SkiaSharp.Views.Maui;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using Mopups.Services;
using SyneDex.Entities;
using Evvilio.Models;
using Newtonsoft.Json;
using System.Numerics;
using Microsoft.Extensions.Logging;

namespace Evvilio.ViewModels
{
    public partial class TracksViewModel : BaseViewModel<Track>
    {
        private async Task _PermissionsCommand()
        {

        }
    }
}

namespace Evvilio.ViewModels
{
    public partial class TracksViewModel
    {
        /// <summary>
        /// The user's tracks (ListTracks) and the catalogue (ListData); no file holds a
        /// source for the catalogue, so it stays empty.
        /// </summary>
        public async Task LoadData()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                var tracks = await new TrackController().GetList();
                // BeginInvokeOnMainThread only queues the refill, so finally clears IsBusy before
                // ListTracks changes and another load can start in the meantime. An exception from
                // GetList passes to the caller.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ListTracks.Clear();
                    foreach (var t in tracks)
                    {
                        // Tracks without a stored image get a null ImageSource.
                        t.ImageSource = string.IsNullOrEmpty(t.Image) ? null : FileProvider.ImageFromBase64(t.Image);
                        ListTracks.Add(t);
                    }
                    HasCustom = ListTracks.Count > 0;
                    // Data stays true while the catalogue list is empty.
                    Data = ListData.Count == 0;
                });
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Changing tab reruns the load-items command.
        /// </summary>
        private Task _ChangeTabCommand() => ExecuteLoadItemsCommand();
    }
}
