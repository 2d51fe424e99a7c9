/*
 * A Mopups confirmation popup that reports the user's choice through an awaitable task. Each
 * button asks subscribers to hide the OS navigation bar, completes the task with true (OK) or
 * false (Cancel), then pops the top popup.
 */
using Mopups.Pages;
using Evvilio.Helper;
using Microsoft.Maui.Devices;

namespace Evvilio.Views;

public partial class PurchaseDialogBannerPage : PopupPage
{
    private TaskCompletionSource<bool> _taskCompletionSource;
	/// <summary>
	/// Awaiters get the first button's result, since TrySetResult ignores later calls.
	/// </summary>
	public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

    public PurchaseDialogBannerPage()
    {
        InitializeComponent();

        _taskCompletionSource = new TaskCompletionSource<bool>();

        var displayInfo = DeviceDisplay.MainDisplayInfo;
    }
    
    private void ButtonOK_Clicked(object sender, EventArgs e)
    {
        MessagingCenter.Send<object>(this, "HideOsNavigationBar");

        if (_taskCompletionSource != null)
        {
            _taskCompletionSource.TrySetResult(true);
        }

        Mopups.Services.MopupService.Instance.PopAsync();
    }

    private void ButtonCancel_Clicked(object sender, EventArgs e)
    {
        MessagingCenter.Send<object>(this, "HideOsNavigationBar");

        if (_taskCompletionSource != null)
        {
            _taskCompletionSource.TrySetResult(false);
        }

        Mopups.Services.MopupService.Instance.PopAsync();
    }

    /// <summary>
    /// Pops without completing PopupClosedTask, so anyone awaiting it keeps waiting.
    /// </summary>
    public async Task Close()
    {
        try
        {
            await Mopups.Services.MopupService.Instance.PopAsync();
        }
        catch (Exception ex)
        {
            // Any failure while popping is only written to debug output.
            System.Diagnostics.Debug.WriteLine($"Error closing popup: {ex.Message}");
        }
    }
}
