/*
 * Quick tour step page that displays itself as a popup when launched.
 */
using Mopups.Pages;
using Mopups.Services;
namespace Evvilio.Views.QuickTourSteps;

public partial class AnalogicQuickTourStep6PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public AnalogicQuickTourStep6PopUp()
    {
        InitializeComponent();
    }

    public Task LaunchAsync()
    {
        // Pushes this page onto the Mopups popup stack, with false turning off the animation.
        return MopupService.Instance.PushAsync(this, false);
    }
}
