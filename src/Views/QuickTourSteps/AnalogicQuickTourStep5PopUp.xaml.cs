/*
 * Shows this quick-tour step as a popup by pushing the page onto the Mopups popup stack.
 */
using Mopups.Services;

namespace Evvilio.Views.QuickTourSteps;

public partial class AnalogicQuickTourStep5PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public AnalogicQuickTourStep5PopUp()
    {
        InitializeComponent();
    }
    
    public Task LaunchAsync()
    {
        // The false argument turns off the push animation.
        return MopupService.Instance.PushAsync(this, false);
    }
}
