using Evvilio.ViewModels;
using SyneDex.Entities;

namespace Evvilio.Views;

/// <summary>A track's name, length, level, description and picture.</summary>
public partial class TrackInfoPage : ContentPage
{
    public TrackInfoPage(Track track, TracksViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = track;
        // A user's own track (IsCustom) can be edited again and chosen for the races.
        btnEdit.Command = viewModel.EditCommand;
        btnSelect.Command = viewModel.SelectCommand;
    }
}
