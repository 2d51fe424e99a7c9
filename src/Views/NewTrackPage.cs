using Evvilio.Models.Database;

namespace Evvilio.Views;

/// <summary>The track editor opened from the tracks list (a null track makes a new one).</summary>
public class NewTrackPage : TrackEditPage
{
    public NewTrackPage(ContentPage parent, TrackDB track) : base(track)
    {
    }
}
