/*
 * Quick-tour popup step that calls NextEnable once its XAML is loaded, then shows itself via the
 * Mopups popup stack.
 */
using Mopups.Services;

namespace Evvilio.Views.QuickTourSteps;

public partial class TrainingSafetyCarStep3PopUp : BaseQuickTourPage, IQuickTourLauncher
{
	public TrainingSafetyCarStep3PopUp()
	{
		InitializeComponent();
		
		NextEnable();
	}

	public Task LaunchAsync()
	{
		// Pushed without animation; the caller can await the returned push task.
		return MopupService.Instance.PushAsync(this, animate: false);
	}

}
