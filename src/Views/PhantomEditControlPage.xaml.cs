/*
 * A popup with one name field whose task resolves with the typed name on save or with null on
 * cancel. A blank name shows an error dialog and leaves the popup open. The field starts with the
 * name passed in.
 */
using Evvilio.Helper;
using Mopups.Services;

namespace Evvilio.Views;

/// <summary>
/// Names a trained ghost: PopupClosedTask gives the name on save, or null when cancelled.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PhantomEditControlPage : Mopups.Pages.PopupPage
{
    /// <summary>
    /// TrySetResult returns false once the task holds an answer, so a second tap neither changes
    /// the result nor pops another popup.
    /// </summary>
    TaskCompletionSource<string> _taskCompletionSource = new TaskCompletionSource<string>();

    public Task<string> PopupClosedTask => _taskCompletionSource.Task;

    public PhantomEditControlPage(string name)
    {
        InitializeComponent();
        txtName.Text = name;
    }

    async void Save_Clicked(object sender, EventArgs e)
    {
        // A whitespace-only name counts as empty and is refused.
        if (string.IsNullOrWhiteSpace(txtName.Text))
        {
            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("General_NameTooShort"), false, true));
            return;
        }
        if (_taskCompletionSource.TrySetResult(txtName.Text))
            await MopupService.Instance.PopAsync();
    }

    async void Cancel_Clicked(object sender, EventArgs e)
    {
        if (_taskCompletionSource.TrySetResult(null))
            await MopupService.Instance.PopAsync();
    }
}
