/*
 * Shows this quick-tour step as a popup by pushing it onto the Mopups popup stack when launched.
 */
using Mopups.Pages;

namespace Evvilio.Views.QuickTourSteps;

public partial class RaceQuickTourStep5PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public RaceQuickTourStep5PopUp()
    {
        InitializeComponent();
    }

    public Task LaunchAsync()
    {
        // The false argument pushes the popup without animation.
        return Mopups.Services.MopupService.Instance.PushAsync(this, false);
    }
}
