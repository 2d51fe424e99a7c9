/*
 * Builds a page for editing one track, backed by a view model given this page and that track.
 */
using Evvilio.Models.Database;
using Evvilio.ViewModels;

namespace Evvilio.Views;

public partial class TrackEditPage : ContentPage
{
    TrackEditViewModel viewModel;

    public TrackEditPage(TrackDB track)
    {
        InitializeComponent();
        viewModel = new TrackEditViewModel(this, track);
        // The load command starts before the view model becomes the binding context.
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
