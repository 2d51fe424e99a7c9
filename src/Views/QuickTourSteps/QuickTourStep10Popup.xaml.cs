/*
 * Quick tour popup step that shows itself by pushing its own instance onto the Mopups popup stack.
 */
using Mopups.Pages;
using Mopups.Services;

namespace Evvilio.Views.QuickTourSteps;

public partial class QuickTourStep7PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public QuickTourStep7PopUp()
    {
        InitializeComponent();
        NextEnable();
    }

    public Task LaunchAsync()
    {
        // Passing false turns off the push animation.
        return MopupService.Instance.PushAsync(this, false);
    }
}
