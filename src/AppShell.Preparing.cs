/*
 * Shows the preparing popup once on the main thread when a connection is reported, then starts a
 * 30-second timer that changes its text.
 */
using Mopups.Services;
using Evvilio.Helper;

namespace Evvilio;

public partial class AppShell : Shell
{
    /// <summary>
    /// init the popup dialog for preparing the application
    /// </summary>
    private async void OnConnectedEvent(object sender, string id)
    {
        try
        {
            // The flag stays set, so later events never push the popup a second time.
            if (!popupInitialize)
            {
                popupInitialize = true;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    preparing.UpdateText(ResourceManagerHelper.GetTranslation("MasterPage_3", false));
                    MopupService.Instance.PushAsync(preparing, true);
                });
            }
            // This runs on every event, so each event starts one more timer.
            Device.StartTimer(TimeSpan.FromSeconds(30), () =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    preparing.UpdateText(ResourceManagerHelper.GetTranslation("MasterPage_4", false));
                });
                // Returning true repeats the timer every 30 seconds, and false stops it.
                return initializing;
            });
        }
        catch (Exception)
        {
            //do nothing
        }
    }
}
