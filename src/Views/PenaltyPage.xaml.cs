/*
 * Popup for choosing a driver and a penalty kind, handing the result back through a task that
 * callers await via PopupClosedTask. OK builds a Penalty from the picked driver's ID, and every
 * close path uses TrySetResult, so only the first result sticks.
 */
using Evvilio.Models;
using System.Threading.Tasks;
namespace Evvilio.Views;

public partial class PenaltyPage
{
	/// <summary>
	/// Completed by OK with the penalty, by Cancel or a tap outside with null.
	/// </summary>
	TaskCompletionSource<Penalty> _taskCompletionSource;
	List<Drivers> drivers;

	public Task<Penalty> PopupClosedTask => _taskCompletionSource.Task;
	

	public PenaltyPage(List<Drivers> _drivers)
	{
		InitializeComponent();

		drivers = _drivers;

		pickerDriver.ItemsSource = drivers;
		// Preselects the first driver so the OK handler has an index to read without the user
		// touching the picker.
		pickerDriver.SelectedIndex = 0;
		_taskCompletionSource = new();
	}

	async void Button_Clicked(System.Object sender, System.EventArgs e)
	{
		MessagingCenter.Send<object>(this, "HideOsNavigationBar");
		_taskCompletionSource.TrySetResult(null);
		await Mopups.Services.MopupService.Instance.PopAsync();
    }

	protected override bool OnBackgroundClicked()
	{
		_taskCompletionSource.TrySetResult(null);
		// Returning true lets the popup close itself, so no PopAsync call is made here.
		return true;
	}

    private async void pickerDriver_SelectedIndexChanged(object sender, EventArgs e)
    {
    }


    private async void btnOk_Clicked(object sender, EventArgs e)
    {
		var driverSelected = drivers[pickerDriver.SelectedIndex];
		// Drive-through is the fallback when neither the lap nor the DQF radio is checked.
		var penaltyType = PenaltyType.DriveThrough;
		if (radioLap.IsChecked)
		{
            penaltyType = PenaltyType.Lap;
        }
        else if (radioDQF.IsChecked)
        {
            penaltyType = PenaltyType.DQF;
        }
		Penalty penalty = new Penalty
		{
			ID = driverSelected.ID,
			Type = penaltyType
		};
		// A second OK tap before the pop finishes is ignored.
		if (!_taskCompletionSource.TrySetResult(penalty))
			return;
		MessagingCenter.Send<object>(this, "HideOsNavigationBar");
		await Mopups.Services.MopupService.Instance.PopAsync();
    }
}
