using SyneDex.Entities;

namespace Evvilio.Views;

/// <summary>A track's name, length, level, description and picture.</summary>
public partial class TrackInfoPage : ContentPage
{
    public TrackInfoPage(Track track)
    {
        InitializeComponent();
        BindingContext = track;
    }
}
