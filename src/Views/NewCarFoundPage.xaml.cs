/*
 * Shows a popup offering to open the cars page or dismiss, and reports the choice through
 * PopupClosedTask, which completes with true for OK and false for cancel. Callers await that task
 * while the tap handlers settle it and then pop the popup.
 */
using Mopups.Pages;
using Mopups.Services;
using System;
using System.Threading.Tasks;

namespace Evvilio.Views;

public partial class NewCarFoundPage : PopupPage
{
    private TaskCompletionSource<bool> _taskCompletionSource;

    // Propiedad para que el servicio de popups espere a que cerremos este popup
    public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

    public NewCarFoundPage() 
    {
        InitializeComponent();
        _taskCompletionSource = new TaskCompletionSource<bool>();
    }

    private async void TapGestureRecognizer_TappedOK(object sender, EventArgs e)
    {
        try
        {
            // Navegamos a CarsPage para mostrar dónde añadirlo
            await Navigation.PushAsync(new CarsPage());
            // Set only after CarsPage is pushed, so an awaiting caller resumes with the new page
            // already on the stack.
            _taskCompletionSource?.TrySetResult(true);
            await MopupService.Instance.PopAsync();
        }
        catch (Exception ex) { }
    }

    private async void TapGestureRecognizer_TappedCancel(object sender, EventArgs e)
    {
        try
        {
            if (_taskCompletionSource != null)
            {
                // False tells the awaiting caller the user declined, before the popup is removed.
                _taskCompletionSource.SetResult(false);
            }
            await MopupService.Instance.PopAsync();
        }
        catch(Exception ex) { }
    }
}
