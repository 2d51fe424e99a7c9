/*
 * Fourth quick-tour step shown as a popup: the constructor builds the view and calls NextEnable,
 * and LaunchAsync displays it.
 */
using CommunityToolkit.Maui.Views;
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Helper;
using Evvilio.ViewModels;

namespace Evvilio.Views.QuickTourSteps;

public partial class QuickTourStep4PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public QuickTourStep4PopUp()
    {
        InitializeComponent();
        NextEnable();
    }

    public Task LaunchAsync()
    {
        // Pushes this same instance onto the Mopups stack, with false turning off the appear
        // animation.
        return MopupService.Instance.PushAsync(this, false);
    }

}
