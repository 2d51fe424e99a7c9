/*
 * A popup that dismisses itself after five seconds and then completes PopupClosedTask with true,
 * so a caller can await its closing.
 */
using Mopups.Pages;
using Evvilio.Models;
using CommunityToolkit.Maui.Views;
using Mopups.Services;

namespace Evvilio.Views;
public partial class RaceAlertPage : PopupPage
{
	TaskCompletionSource<bool> _taskCompletionSource;
	List<Drivers> drivers;
	public Task<bool> PopupClosedTask => _taskCompletionSource.Task;
	public RaceAlertPage(string Name)
	{
		InitializeComponent();
		_taskCompletionSource = new TaskCompletionSource<bool>();

		Device.StartTimer(TimeSpan.FromSeconds(5), () =>
		{
			try
			{
				MopupService.Instance.PopAsync();
				_taskCompletionSource.TrySetResult(true);
			}
			catch (Exception)
			{

			}

			// Returning false stops the timer, so the pop runs only once.
			return false;
		});
	}

}
