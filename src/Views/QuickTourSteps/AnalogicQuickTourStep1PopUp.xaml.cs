/*
 * Presents this page as a popup, pushing itself onto the Mopups stack when launched.
 */
using Mopups.Pages;
using Mopups.Services;

namespace Evvilio.Views.QuickTourSteps;

public partial class AnalogicQuickTourStep1PopUp : BaseQuickTourPage, IQuickTourLauncher
{
	public AnalogicQuickTourStep1PopUp()
	{
		InitializeComponent();
	}

	public Task LaunchAsync()
	{
		// Passing false pushes without animation; callers await the push itself.
		return MopupService.Instance.PushAsync(this, false);
	}
}
