/*
 * Sends a friend request by user name. The click handler checks the typed name, posts it to the
 * server and, only on success, completes the awaited task and closes the popup. Errors leave the
 * popup open.
 */
using CommunityToolkit.Mvvm.Messaging;
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Models;
using Evvilio.Services;

namespace Evvilio.Views;

public partial class RequestNewFriendPage : PopupPage
{
    private readonly Entry entry;
    /// <summary>
    /// Completed only with true; it is never set to false or faulted.
    /// </summary>
    private TaskCompletionSource<bool> _taskCompletionSource;
    /// <summary>
    /// Completes only after the server accepts the request, so callers awaiting it wait until a send succeeds.
    /// </summary>
    public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

    public RequestNewFriendPage()
    {
        this.InitializeComponent();
        _taskCompletionSource = new TaskCompletionSource<bool>();
        entry = this.FindByName<Entry>("txtName");
    }

    private void Button_Clicked(object sender, EventArgs e)
    {

        // Null or one-character names are rejected: "A" shows the error dialog, while "Al" goes
        // on.
        if (entry.Text == null || entry.Text.Length < 2)
        {
            MopupService.Instance.PushAsync(new CustomDialogPage("ERROR", "El nombre es demasiado pequeño", false, true), true);
            return;
        }
        try
        {
            ProcessButton.IsBusy = true;
            ServiceConnect<bool> service = new();
            var JsonObj = new AddNewFriendRequestName();
            JsonObj.userName = entry.Text;
            // Blocks on Result until the post finishes; a false result returns before the task
            // completes.
            if (!service.PostDataAsync("api/User/AddFriendRequestByName", Newtonsoft.Json.JsonConvert.SerializeObject(JsonObj), true).Result)
            {
                MopupService.Instance.PushAsync(new CustomDialogPage("ERROR", "Ocurrió un error al enviar la petición", false, true), true);
                return;
            }

            MessagingCenter.Send<object>(this, "HideOsNavigationBar");
            _taskCompletionSource.SetResult(true);
            MopupService.Instance.PopAsync();
            return;
            
        }
        catch (Exception)
        {
            
            // Exceptions are swallowed with no dialog, leaving the popup open and the task
            // incomplete.
            return;
        }
        finally
        {
            ProcessButton.IsBusy = false;
        }
      
        
    }
}
