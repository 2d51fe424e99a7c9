/*
 * Popup page that edits a name and hands it back through an awaitable task. The constructor fills
 * the txtName entry. The button either shows an error dialog for names under five characters,
 * leaving the popup open, or completes the task with the text and closes the popup.
 */
using Evvilio;
using System.Threading.Tasks;
using Evvilio.Helper;
using Mopups.Services;

namespace Evvilio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CircuitEditControlPage : Mopups.Pages.PopupPage
{
    TaskCompletionSource<string> _taskCompletionSource;
    Entry entry;

    public Task<string> PopupClosedTask => _taskCompletionSource.Task;


    public CircuitEditControlPage(string name)
    {
        InitializeComponent();
        _taskCompletionSource = new TaskCompletionSource<string>();
        entry = this.FindByName<Entry>("txtName");
        entry.Text = name;
    }

    private void Button_Clicked(object sender, EventArgs e)
    {
        if (entry.Text.Length < 5)
        {
            MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Error"), ResourceManagerHelper.GetTranslation("General_NameTooShort"), false, true));
        }
        else
        {
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");
            // TrySetResult does nothing instead of throwing if the task has already completed.
            _taskCompletionSource.TrySetResult(entry.Text);
            MopupService.Instance.PopAsync();
        }
    }
}
