/*
 * A popup color picker: tapping a color button stores that button's ClassId, and confirming either
 * shows an error popup when nothing was picked or completes PopupClosedTask with the color and
 * closes the popup.
 */
using Mopups.Pages;
using Mopups.Services;

namespace Evvilio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SelectColorControlPage : PopupPage
{
        private TaskCompletionSource<string> _taskCompletionSource;

        // Propiedad para retornar la tarea controlada por TaskCompletionSource
        public Task<string> PopupClosedTask => _taskCompletionSource.Task;

        private string guid = "";
        private bool edit = false;
        private string color = string.Empty;
        public SelectColorControlPage()
	{
		InitializeComponent();
            // Created here so callers can await PopupClosedTask as soon as the page exists.
            _taskCompletionSource = new TaskCompletionSource<string>();
        }

        async void Button_Clicked(System.Object sender, System.EventArgs e)
        {
            if (string.IsNullOrEmpty(color))
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage("ERROR", "Escoge un color", false, true),true);
            }
            else
            {
                // TrySetResult fails once the task is already completed, so a repeated confirm tap
                // returns without popping a second page.
                if (!_taskCompletionSource.TrySetResult(color))
                    return;
                await MopupService.Instance.PopAsync();
            }

        }

        void Button_SelectedColor(System.Object sender, System.EventArgs e)
        {
            var button = (Button)sender;
            // The last tapped button wins, and color stays empty until one is tapped.
            color = button.ClassId;
        }
}
