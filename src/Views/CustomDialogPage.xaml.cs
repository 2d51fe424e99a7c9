/*
 * Shows a popup with a title, a message, an OK button and an optional Cancel button, and reports
 * which one was pressed through a task. The constructor creates the completion source behind
 * PopupClosedTask, so a caller can await it after pushing the page. Each button handler completes
 * that task, true for OK and false for Cancel, and then pops the popup. Close pops it without
 * setting a result.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Mopups.Animations;
using Mopups.Enums;
using Mopups.Pages;
using Mopups.Services;

namespace Evvilio.Views
{
    public partial class CustomDialogPage : PopupPage
    {
        /// <summary>
        /// There is one source per page instance. TrySetResult keeps only the first click's result,
        /// and later clicks do not throw.
        /// </summary>
        private TaskCompletionSource<bool> _taskCompletionSource;

        // Propiedad para que PopupNavigation pueda awaitar el resultado
        public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

        // yesNoBtnVisible and showCancel are other callers' names for IsCancellable; resetMessage,
        // isMessage and isPhantom ask for the plain dialog.
        public CustomDialogPage(string title, string message, bool IsCancellable = false, bool canDismiss = true,
            bool yesNoBtnVisible = false, bool showCancel = false, bool resetMessage = false, bool isMessage = false, bool isPhantom = false)
        {
            InitializeComponent();

            _taskCompletionSource = new TaskCompletionSource<bool>();

            lblTitle.Text = title;
            lblMessage.Text = message;

            // Cancel stays visible if any of the three flags is true. For example, showCancel true
            // with IsCancellable false still shows it.
            if (!IsCancellable && !yesNoBtnVisible && !showCancel)
            {
                btnCancel.IsVisible = false;
            }

            // If canDismiss is false and no cancel flag is set, neither button shows. Only Close
            // can then remove the page, and PopupClosedTask stays pending.
            if (!canDismiss)
            {
                btnOK.IsVisible = false;
            }

            _ = DeviceDisplay.MainDisplayInfo;
        }

        public void UpdateText(string Text)
        {
            lblMessage.Text = Text;
        }

        public void SetDimissable(bool value)
        {
            btnOK.IsVisible = value;
        }

        private void ButtonOK_Clicked(object sender, EventArgs e)
        {
            // The message is sent before the result is set.
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");
            // Resolver la espera antes de cerrar
            _taskCompletionSource?.TrySetResult(true);

            // Cerrar popup (no esperar en absoluto)
            MopupService.Instance.PopAsync();
        }

        private void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");
            _taskCompletionSource?.TrySetResult(false);

            MopupService.Instance.PopAsync();
        }

        /// <summary>
        /// A caller awaiting PopupClosedTask is not released by this method.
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
    }
}
