/*
 * A quick-tour step popup that calls NextEnable once its layout loads and shows itself on request.
 */
using Mopups.Pages;
using Evvilio.Controls;
using Mopups.Services;

namespace Evvilio.Views.QuickTourSteps;

public partial class QuickTourStep1PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public QuickTourStep1PopUp()
	{
        InitializeComponent();
        NextEnable();
    }

    /// <summary>
    /// Pushes this page onto the Mopups popup stack with animation turned off by the false
    /// argument.
    /// </summary>
    public Task LaunchAsync()
        => MopupService.Instance.PushAsync((PopupPage)this, false);
}
