/*
 * Collects a name, email and message in a popup form, posts them as JSON to a support endpoint,
 * and reports the outcome through a dialog pushed on the Mopups stack. Submitting first checks
 * that all three fields are filled, then that the device has internet access. Empty fields, no
 * connection, a refused request and an exception each end in a dialog of their own. Cancel pops
 * the top popup.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Networking;
using Newtonsoft.Json;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Services;
using Mopups.Pages;
using Mopups.Services;
using System;
using System.Net;
using System.Net.Http;

namespace Evvilio.Views
{
    public partial class SupportRequestPage : PopupPage
    {
        public SupportRequestPage()
        {
            InitializeComponent();
        }

        private async void Button_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Whitespace-only text counts as filled here, since only null or empty strings are
                // rejected.
                if (string.IsNullOrEmpty(txtName.Text) ||
                    string.IsNullOrEmpty(txtEmail.Text) ||
                    string.IsNullOrEmpty(txtBody.Text))
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage
                        (
                            ResourceManagerHelper.GetTranslation("General_Ups", false),
                            ResourceManagerHelper.GetTranslation("Support_0", false),
                            false,
                            true
                        ), true);
                    return;
                }

                // Any access level other than full internet skips sending and falls through to the
                // failure dialog below.
                if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
                {
                    // Field text goes into the request as typed, with no trimming or email format
                    // check.
                    Support support = new Support();
                    support.Name = txtName.Text;
                    support.Email = txtEmail.Text;
                    support.Message = txtBody.Text;

                    ServiceConnect<bool> service = new ServiceConnect<bool>();
                    // Only a request the server accepts shows the success dialog; a refused one
                    // falls through to the failure dialog below.
                    if (await service.PostDataAsync("api/Support/SendMail", JsonConvert.SerializeObject(support), true))
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage
                            (
                                ResourceManagerHelper.GetTranslation("CustomDialogPage_2", false),
                                ResourceManagerHelper.GetTranslation("Support_1", false),
                                false,
                                true
                            ), true);
                        // The return keeps the failure dialog from also showing. This popup
                        // stays open under the pushed dialog.
                        return;
                    }
                }

                // Shared by the offline case and a false result from the post, so both show the
                // same title and message.
                await MopupService.Instance.PushAsync(new CustomDialogPage
                        (
                            ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle", false),
                            ResourceManagerHelper.GetTranslation("NewCarViewModel_03", false),
                            false,
                            true
                        ), true);
            }
            catch (Exception ex)
            {
                // Catching everything matters in an async void handler, where a thrown exception
                // cannot be awaited by the caller.
                await MopupService.Instance.PushAsync(new CustomDialogPage
                        (
                            ResourceManagerHelper.GetTranslation("General_Ups", false),
                            ResourceManagerHelper.GetTranslation("Support_2", false),
                            false,
                            true
                        ), true);
            }
        }

        private async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            // Pops whatever popup is topmost, which is this page unless another dialog was pushed
            // above it.
            await MopupService.Instance.PopAsync(true);
        }

    }
}
