/*
 * Shows a popup whose participation label depends on the purchase service's online flag or an
 * active subscription, and lets callers await PopupClosedTask to learn how it closed.
 */
using Mopups.Pages;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;

namespace Evvilio.Views;

public partial class SorteoDialogPage : PopupPage
{
    private TaskCompletionSource<bool> _taskCompletionSource;
    public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

    public SorteoDialogPage()
    {
        InitializeComponent();

        _taskCompletionSource = new TaskCompletionSource<bool>();

        UserDBController userDBController = new();
        // Get() is not awaited, so the checks below test the returned task rather than a loaded
        // user record.
        Task<UserDB?> userDB = userDBController.Get();
        if ((PurchaseService.online && userDB != null) || (SessionData.IsSubscribed && userDB != null))
            lblParticipating.Text = ResourceManagerHelper.GetTranslation("SorteoDialogPage_8");
        else
            lblParticipating.Text = ResourceManagerHelper.GetTranslation("SorteoDialogPage_7");
    }

    private void ButtonCancel_Clicked(object sender, EventArgs e)
    {
        MessagingCenter.Send<object>(this, "HideOsNavigationBar");
        // TrySetResult ignores a second completion, so a repeated tap cannot throw.
        _taskCompletionSource?.TrySetResult(false);
        _ = Mopups.Services.MopupService.Instance.PopAsync();
    }
    /// <summary>
    /// Any error while popping is swallowed, and PopupClosedTask is not completed here.
    /// </summary>
    public async Task Close()
    {
        try
        {
            await Mopups.Services.MopupService.Instance.PopAsync();
        }
        catch (Exception)
        {
        }
    }
}
