/*
 * Quick-tour popup step that runs FinalizeEnable after its XAML loads, then shows itself through
 * Mopups.
 */
using Mopups.Services;

namespace Evvilio.Views.QuickTourSteps;

public partial class TrainingSafetyCarStep4PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public TrainingSafetyCarStep4PopUp()
    {
        InitializeComponent();
        FinalizeEnable();
    }

    public Task LaunchAsync()
    {
        // Passing false pushes the popup without animation.
        return MopupService.Instance.PushAsync(this, false);
    }
}
