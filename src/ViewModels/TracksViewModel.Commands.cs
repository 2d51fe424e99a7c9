/*
 * Command handlers for the track list: new and edit open a NewTrackPage (null for a new track),
 * select stores the Selected flag on every saved track, sends a TRACK_MODIFY message and goes
 * back, and info opens a TrackInfoPage.
 */
using Evvilio.Models.Database;
using SyneDex;
using SyneDex.Entities;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Evvilio.ViewModels
{
    public partial class TracksViewModel : BaseViewModel<Track>
    {
        async Task _NewCommand() => await Context.Navigation.PushAsync(new Evvilio.Views.NewTrackPage(Context, null), true);
        async Task _EditCommand(string ID) {
            // First throws if no listed track has this ID.
            var track = ListTracks.Where(d => d.ID == ID).First();
            await Context.Navigation.PushAsync(new Evvilio.Views.NewTrackPage(Context,track), true);
        }
        /// <summary>
        /// The user's track chosen for the races: one at a time, the one chosen before loses it.
        /// </summary>
        async Task _SelectCommand(string ID) {
            var controller = new TrackController();
            var tracks = await controller.GetList();
            foreach (var t in tracks)
            {
                // Every stored track is written back, so all others end up false.
                t.Selected = t.ID == ID;
                await controller.Update(t);
            }
            // Reads the chosen track from the updated list; if the ID was absent, every flag is
            // already cleared when First throws here.
            MessagingCenter.Send(tracks.First(d => d.ID == ID), "TRACK_MODIFY");
            await Context.Navigation.PopAsync();
        }
        async Task _InfoCommand(string id) {
            var track = ListTracks.Where(d => d.ID == id);
            if (track.Count() > 0)
            {
                var track2 = track.First();
                // Copies the listed track into a new one marked IsCustom.
                var t = new Track() { ID = track2.ID, Description = track2.Description, Image = track2.Image, ImageSource = track2.ImageSource, Lenght = track2.Lenght, Level = track2.Level, Name = track2.Name, Sections = track2.Sections,IsCustom = true };
                await Context.Navigation.PushAsync(new Evvilio.Views.TrackInfoPage(t, this), true);
            }
            else {
                // Tracks not in ListTracks come from ListData.
                var track2 = ListData.Where(d => d.ID == id).First();
                await Context.Navigation.PushAsync(new Evvilio.Views.TrackInfoPage(track2, this), true);
            }
        }
    }
}
