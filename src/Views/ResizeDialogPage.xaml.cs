/*
 * Shows a popup with a slider for the race screen size, starting from the saved global value. Each
 * slider move saves the rounded size to the config database and the global setting, then asks the
 * current page's view model to zoom. OK and Cancel resolve PopupClosedTask with true or false and
 * then close the popup, so callers can await the choice.
 */
using Microsoft.Maui.Devices;
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Clases;
using Syncfusion.Maui.Sliders;

namespace Evvilio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResizeDialogPage : PopupPage
    {
        /// <summary>
        /// Created once per dialog in the constructor, so the task can be resolved only once.
        /// </summary>
        private TaskCompletionSource<bool> _taskCompletionSource;

        // Propiedad pública para acceder a la tarea
        public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

        public ResizeDialogPage()
        {
            InitializeComponent();
            _taskCompletionSource = new TaskCompletionSource<bool>();

            var theme =DeviceDisplay.MainDisplayInfo;

            rangeSlider.Value=GlobalSettings.RaceScreenSize;

        }



        private void ButtonOK_Clicked(object sender , EventArgs e)
        {
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");

            if (_taskCompletionSource != null)
            {
                // TrySetResult, unlike SetResult, does not throw if the task was already resolved
                // by another click.
                _taskCompletionSource.TrySetResult(true);

            }

            MopupService.Instance.PopAsync();

        }


        private void ButtonCancel_Clicked(object sender , EventArgs e)
        {

            MessagingCenter.Send<object>(this, "HideOsNavigationBar");


            if (_taskCompletionSource != null)
            {
                _taskCompletionSource.TrySetResult(false);

            }
            MopupService.Instance.PopAsync();

        }


    

        /// <summary>
        /// Pops the popup without resolving PopupClosedTask.
        /// </summary>
        public void Close()
        {
            try
            {
                MopupService.Instance.PopAsync();

            }
            catch (Exception)
            {

                
            }
        }

        private void rangeSlider_ValueChanging(object? sender , SliderValueChangingEventArgs e)
        {
            var Page = Shell.Current.CurrentPage;


            // Blocks on Get's task to read the stored config synchronously.
            Evvilio.Models.Database.ConfigDB config = new Models.Database.ConfigController().Get().Result;
            // Convert.ToInt32 rounds to the nearest integer, with halves going to the even number:
            // 2.6 gives 3 and 2.5 gives 2.
            int tamp = Convert.ToInt32(e.NewValue);
            config.RaceScreenSize = tamp;
            new Models.Database.ConfigController().Update(config);

            // The next line casts the current page's BindingContext to RaceManagerViewModel.
            GlobalSettings.RaceScreenSize = tamp;

            ((ViewModels.RaceManagerViewModel)Page.BindingContext)._ZoomManager(tamp);



        }



    }
}
