/*
 * Quick-tour popup that calls NextEnable after loading its layout and pushes itself onto the
 * Mopups popup stack.
 */
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Views.QuickTourSteps;

namespace Evvilio.Views.QuickTourSteps;

public partial class TrainingSafetyCarStep1PopUp : BaseQuickTourPage, IQuickTourLauncher
{
	public TrainingSafetyCarStep1PopUp()
	{
		InitializeComponent();
		NextEnable();
	}

	/// <summary>
	/// Passing false shows the popup without animation.
	/// </summary>
	public Task LaunchAsync() => MopupService.Instance.PushAsync(this, false);
}
