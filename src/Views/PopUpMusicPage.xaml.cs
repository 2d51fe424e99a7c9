/*
 * Shows a title in a Mopups popup that closes itself about three seconds after construction. The
 * constructor starts a one-shot dispatcher timer whose callback runs Close on the main thread, and
 * Close removes the page only while it is still on the popup stack.
 */
using System;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Layouts;
using Mopups.Pages;

namespace Evvilio.Views;

public partial class PopUpMusicPage : PopupPage
{
    public PopUpMusicPage(string title, string message, bool IsCancellable = false, bool canDismiss = true)
    {
        InitializeComponent();

        lblTitle.Text = title;                               
              
        var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;

        //Chiudi dopo 3s
        Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(3), () =>
        {
            MainThread.BeginInvokeOnMainThread(() => {  this.Close();});                        
            // Returning false stops the timer after its first tick, so Close is scheduled only
            // once.
            return false;
        });

    }

    public void Close()
    {
        try
        {
            // Removes this popup with animation, if it is still shown.
            if (Mopups.Services.MopupService.Instance.PopupStack.Contains(this))
                Mopups.Services.MopupService.Instance.RemovePageAsync(this, true);
        }
        catch (Exception e)
        {
                    
        }
    }
}
