using Evvilio.Engine.RacingEngine;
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
using Evvilio.Views.Popups;
using System.Numerics;
using Microsoft.Extensions.Logging;

namespace Evvilio.ViewModels
{
    public partial class TracksViewModel : BaseViewModel<Track>
    {
        /// <summary>
        /// Empty body, so awaiting this command completes at once without touching any permission.
        /// </summary>
        private async Task _PermissionsCommand()
        {

        }
    }
}
