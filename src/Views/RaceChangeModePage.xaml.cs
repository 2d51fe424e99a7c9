using Evvilio.ViewModels;
using Mopups.Pages;

namespace Evvilio.Views;

/// <summary>
/// The race mode popup (flyout "game mode"): one button a mode, "0" to "11", for RaceChangeModeViewModel.
/// </summary>
public partial class RaceChangeModePage : PopupPage
{
    RaceChangeModeViewModel viewModel;

    public RaceChangeModePage()
    {
        InitializeComponent();
        BindingContext = viewModel = new RaceChangeModeViewModel(this);
    }
}
