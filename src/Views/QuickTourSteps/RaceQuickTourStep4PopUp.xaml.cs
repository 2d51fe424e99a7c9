/*
 * Builds a quick-tour page and shows it as a popup by pushing itself onto the Mopups popup stack.
 */
using Evvilio.Services;
using Evvilio.ViewModels;

namespace Evvilio.Views.QuickTourSteps;

public partial class RaceQuickTourStep4PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public RaceQuickTourStep4PopUp()
    {
        InitializeComponent();
        FinalizeEnable();
    }

    public Task LaunchAsync()
    {
        // Passing false pushes the popup without an animation.
        return Mopups.Services.MopupService.Instance.PushAsync(this, false);
    }
}
