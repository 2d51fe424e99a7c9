using System;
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
            // Returning false makes the dispatcher timer fire only once, so the close request is
            // made a single time, three seconds after construction.
            return false;
        });

    }

    public void Close()
    {
        try
        {
            // Pops the topmost popup with animation, not necessarily this page, if another popup
            // was pushed meanwhile.
            Mopups.Services.MopupService.Instance.PopAsync(true);
        }
        catch (Exception e)
        {
                    
        }
    }
}
