/*
 * Shows a popup with a picker of widgets and one button per action, and hands the chosen action
 * back to whoever awaits PopupClosedTask. The constructor fills the picker and picks the edit
 * button set, and the picker handler records the selected widget in the shared dataProfile. Each
 * button handler stamps an action onto dataProfile, completes the task source with it, sends the
 * "HideOsNavigationBar" message and pops the popup. Cancel completes the task with null instead.
 */
using Microsoft.Maui.Devices;
using Mopups.Pages;
using Mopups.Services;
using SyneDex.Entities;

namespace Evvilio.Views.Widgets
{
    public partial class WidgetEditPage : PopupPage
    {
        
        /// <summary>
        /// Completes at most once. Every handler checks IsCompleted first, because a second
        /// SetResult would throw InvalidOperationException, for example on a quick double tap.
        /// </summary>
        private readonly TaskCompletionSource<WidgetEditAction?> _taskCompletionSource = new();
        public Task<WidgetEditAction?> PopupClosedTask => _taskCompletionSource.Task;
                
        private List<Widget> Profiles;
        /// <summary>
        /// One shared result object. The picker fills SelectedWidget and the clicked button fills
        /// Action, so the caller receives both together.
        /// </summary>
        private WidgetEditAction dataProfile = new WidgetEditAction();
        
        private readonly Color RedTORRENEX = Color.FromHex("C13635");
        
        private readonly Color Light_Gray = Color.FromHex("e2e2e2");

        bool IsEditing = false;

        public WidgetEditPage(List<Widget> profiles, bool isEditing = false, bool IsCancellable = false, bool canDismiss = true)
        {
            InitializeComponent();
            
            if (!IsCancellable) btnCancel.IsVisible = false;

            _ = DeviceDisplay.MainDisplayInfo;

            // define todo de datos en las variables de clase…
            Profiles = profiles;

            IsEditing = isEditing;

            // In editing mode btnEditClose replaces btnEdit, so only one of the two is ever
            // visible.
            if (IsEditing)
            {
                btnEdit.IsVisible = false;
                btnEditClose.IsVisible = true;
            }
            else
            {
                btnEdit.IsVisible = true;
                btnEditClose.IsVisible = false;
            }

            // Items are added in list order, so a picker index is also a Profiles index. If
            // several widgets are Active, the last one wins: with [A active, B, C active],
            // SelectedIndex ends at 2.
            int positio = 0;
            pickerProfile.Items.Clear();
            foreach (var item in Profiles)
            {
                pickerProfile.Items.Add(item.Name);
                if (item.Active)
                    pickerProfile.SelectedIndex = positio;
                positio++;
            }
        }

        void ButtonActivate_Clicked(object sender, System.EventArgs e)
        {
            if (_taskCompletionSource.Task.IsCompleted) return;
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");

            dataProfile.Action = WidgetAction.Active;

            _taskCompletionSource?.SetResult(dataProfile);
            MopupService.Instance.PopAsync(true);

        }

        void ButtonNew_Clicked(object sender, System.EventArgs e)
        {
            if (_taskCompletionSource.Task.IsCompleted) return;
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");

            dataProfile.Action = WidgetAction.Add;

            _taskCompletionSource?.SetResult(dataProfile);
            MopupService.Instance.PopAsync(true);

        }

        void ButtonEdit_Clicked(object sender, System.EventArgs e)
        {
            if (_taskCompletionSource.Task.IsCompleted) return;
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");

            dataProfile.Action = WidgetAction.Edit;

            _taskCompletionSource?.SetResult(dataProfile);
            MopupService.Instance.PopAsync(true);
        }

        void ButtonEditClose_Clicked(object sender, System.EventArgs e)
        {
            if (_taskCompletionSource.Task.IsCompleted) return;
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");

            dataProfile.Action = WidgetAction.CloseEdit;

            _taskCompletionSource?.SetResult(dataProfile);
            MopupService.Instance.PopAsync(true);
        }

        void ButtonDelete_Clicked(object sender, System.EventArgs e)
        {
            if (_taskCompletionSource.Task.IsCompleted) return;
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");

            dataProfile.Action = WidgetAction.Delete;

            _taskCompletionSource?.SetResult(dataProfile);
            MopupService.Instance.PopAsync(true);
        }

        void ButtonCancel_Clicked(object sender, System.EventArgs e)
        {
            if (_taskCompletionSource.Task.IsCompleted) return;
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");

            // Cancel returns null rather than dataProfile, so any widget selected in the picker is
            // discarded.
            _taskCompletionSource?.SetResult(null);
            MopupService.Instance.PopAsync(true);
        }

        /// <summary>
        /// Pops the popup without completing PopupClosedTask, and swallows any exception from
        /// PopAsync.
        /// </summary>
        public void Close()
        {
            try
            {
                MopupService.Instance.PopAsync(true);
            }
            catch (Exception)
            {

            }
        }
        
        void pickerProfile_SelectedIndexChanged(object sender, System.EventArgs e)
        {            
            // Relies on the same index mapping as the constructor loop that filled the picker.
            dataProfile.SelectedWidget = Profiles[pickerProfile.SelectedIndex];
        }
    }
}
