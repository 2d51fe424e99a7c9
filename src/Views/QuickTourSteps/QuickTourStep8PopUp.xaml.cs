/*
 * Quick tour step shown as a popup: the constructor builds its view, and LaunchAsync pushes it
 * onto the Mopups stack.
 */
using Mopups.Pages;
using Mopups.Services;
using System.Threading.Tasks;

namespace Evvilio.Views.QuickTourSteps;

public partial class QuickTourStep8PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public QuickTourStep8PopUp()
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
