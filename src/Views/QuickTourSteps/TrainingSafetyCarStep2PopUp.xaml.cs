/*
 * A quick-tour popup page that calls NextEnable after its XAML loads and shows itself through
 * Mopups when launched.
 */
using Mopups.Pages;
using Mopups.Services;

namespace Evvilio.Views.QuickTourSteps;

public partial class TrainingSafetyCarStep2PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public TrainingSafetyCarStep2PopUp()
    {
        InitializeComponent();
        NextEnable();
    }

    public Task LaunchAsync()
    {
        // The false argument pushes the popup without animation.
        return MopupService.Instance.PushAsync(this, false);
    }
}
