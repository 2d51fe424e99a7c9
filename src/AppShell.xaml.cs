/*
 * Sets up a default race configuration, subscribes to Bluetooth and messaging events, and routes
 * each flyout tap to a page or popup. Pairing text from BluetoothManager is parsed into SyncTable
 * rows, after which SYNC_CREATED is broadcast. Menu entries that need the track first pass through
 * ConnectedControl. The config field is replaced by CHANGE_GAMEMODE messages and read when opening
 * race settings. Closing asks for confirmation, sends a command sequence to each qualifying sync
 * row, then asks the platform to exit.
 */
using System.Text;
using Evvilio.Clases.Yeelight;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Services;
using Evvilio.Views;

namespace Evvilio;

public partial class AppShell : Shell
{
    /// <summary>
    /// Created once in the constructor, so every MainMenu tap pushes this same instance.
    /// </summary>
    private MainPage mainPage;
    private CustomDialogPage preparing;
    /// <summary>
    /// These flags are only ever cleared, in OnConnectionReadyEventHandler.
    /// </summary>
    private bool initializing = true;
    private bool popupInitialize = false;
    public RaceManagerPage racePage;

    /// <summary>
    /// Starts as Free mode, 10 minutes, with gasoil, spoiler and tyres on and isSpecial off.
    /// </summary>
    public RaceConfig config;

    public AppShell()
    {
        try
        {
            InitializeComponent();
            config = new RaceConfig();
            config.RaceMode = Models.Race.RaceMode.Free;
            config.Minutes = 10;
            config.isSpecial = false;
            config.Gasoil = true;
            config.Spoiler = true;
            config.Tyres = true;
            mainPage = new MainPage();
            // The cast throws if the current page is another type, and the empty catch then skips
            // every setup step after it, including the later subscriptions.
            racePage = (RaceManagerPage)CurrentPage;
            BluetoothManager.OnConnected += OnConnectedEvent;
            BluetoothManager.OnPare += OnPareEventHandler;
            preparing = new CustomDialogPage(ResourceManagerHelper.GetTranslation("MasterPage_1"),
                 ResourceManagerHelper.GetTranslation("MasterPage_2"),
                 false,
                 false);
            BluetoothManager.OnConnectionReady += OnConnectionReadyEventHandler;

            // The string carried by the message is passed straight to the new controller popup.
            MessagingCenter.Subscribe<string>(this, "MANDO_CREATE", (sender) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Mopups.Services.MopupService.Instance.PushAsync(new NewMandoControlPage(sender), true);
                });
                

            });

            FlyoutWidth = 450;

            // The whole object is swapped, so GameSettings_Tapped sees whatever configuration was
            // sent last.
            MessagingCenter.Subscribe<RaceConfig>(this, "CHANGE_GAMEMODE", (sender) =>
            {
                config = sender;
            });
        }
        catch (Exception e)
        {

        }

    }

    private async void OnPareEventHandler(object sender, StringBuilder paired)
    {
        // Runs before any AddSync, so the table holds only rows parsed from this response.
        BluetoothManager.ClearSync();
        // Each block after a "Coche" marker describes one slot; text before the first marker is
        // also a part and goes through the same length check.
        var parts = paired.ToString().Split(new string[] { "Coche" }, StringSplitOptions.None);
        int i = 1;
        foreach (var item in parts)
        {
            if(!string.IsNullOrEmpty(item))
            {
                // Blocks of 80 characters or fewer produce no row.
                if (item.Length > 80)
                {
                    // The id is "0" plus the character at index 1; a block whose second character
                    // is '2' yields "02".
                    var syncId = "0" + item.Substring(1, 1);
                    var carMando = item.Substring(3, item.Length - 3);
                    string carId = string.Empty;
                    string controllerId = string.Empty;
                    // Drops " 1," markers, commas and line breaks, then turns the remaining spaces
                    // into commas so the ids become comma-separated tokens.
                    carMando = carMando.Replace(" " + i.ToString() + ",", "").Replace(",", "").Replace("\r\n", "").Replace(" ", ",");
                    // Each "Mando" label, numbered or not, becomes a "-" separator between car and
                    // controller, and the acknowledgement suffix is removed.
                    carMando = carMando.Replace("Mando,1", "-").Replace("Mando,2", "-").Replace("Mando,3", "-").Replace("Mando,4", "-").Replace("Mando,5", "-").Replace("Mando,6", "-").Replace("Mando,7", "-").Replace("Mando,8", "-").Replace("Mando,9", "-").Replace("Mando", "-").Replace("&OK,[PARE,01]", "").Replace("\r\n", "");
                    // A block without "Mando" has no controller, so the controller id stays empty.
                    var carSplited = carMando.Split(new string[] { "-" }, StringSplitOptions.None);
                    // The car id is everything before the first separator, with the commas
                    // removed.
                    carId = carSplited[0].Replace(",", "");
                    // With several separators, only the second segment becomes the controller id.
                    controllerId = carSplited.Length > 1 ? carSplited[1].Replace(",", "").Replace("&OK[PARE01]", "") : string.Empty;
                    BluetoothManager.AddSync(new SyncTable() { SyncID = syncId, ControllerID = controllerId, CarID = carId });
                }
            }
        }

        // Sent once after the loop, even when no block produced a row.
        MessagingCenter.Send<AppShell>(this, "SYNC_CREATED");
    }

    private async void OnConnectionReadyEventHandler(object sender, bool value)
    {
        // Closing the preparing popup touches the UI, so the work is posted to the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            initializing = false;
            popupInitialize = false;
            preparing.Close();
        });
    }

    private void ChangeSize_Tapped(object sender, TappedEventArgs e)
    {
        Mopups.Services.MopupService.Instance.PushAsync(new ResizeDialogPage(), true);
        Shell.Current.FlyoutIsPresented = false;
    }

    private void MainMenu_Tapped(object sender, TappedEventArgs e)
    {
        Shell.Current.Navigation.PushAsync(mainPage, true);
        Shell.Current.FlyoutIsPresented = false;
    }

    private void GameMode_Tapped(object sender, TappedEventArgs e)
    {
        // Not connected means a dialog is shown and the flyout stays open.
        if (!ConnectedControl()) return;
        Mopups.Services.MopupService.Instance.PushAsync(new RaceChangeModePage(), true);
        Shell.Current.FlyoutIsPresented = false;
    }

    private void GameSettings_Tapped(object sender, TappedEventArgs e)
    {
        if (!ConnectedControl()) return;
        // Free and Online modes have no settings page, so an explanatory dialog appears instead
        // and the flyout is left open.
        if (config.RaceMode == Models.Race.RaceMode.Free || config.RaceMode == Models.Race.RaceMode.Online)
        {
            Mopups.Services.MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"),
                                                            ResourceManagerHelper.GetTranslation("RaceManagerPage_25"),
                                                            false, true), true);
            return;
        }


        Shell.Current.Navigation.PushAsync(new RaceConfigPage(config), true);
        Shell.Current.FlyoutIsPresented = false;
    }

    private void Assign_Tapped(object sender, TappedEventArgs e)
    {
        if (!ConnectedControl()) return;
        Shell.Current.Navigation.PushAsync(new CarAssigmentPage(), true);
        Shell.Current.FlyoutIsPresented = false;
    }

    private void Garaje_Tapped(object sender, TappedEventArgs e)
    {
        if (!ConnectedControl()) return;
        Shell.Current.Navigation.PushAsync(new CarsPage(), true);
        Shell.Current.FlyoutIsPresented = false;
    }

    private void Reglajes_Tapped(object sender, TappedEventArgs e)
    {
        if (!ConnectedControl()) return;
        Shell.Current.Navigation.PushAsync(new CarTunningPage(), true);
        Shell.Current.FlyoutIsPresented = false;
    }

    private void Jugadores_Tapped(object sender, TappedEventArgs e)
    {
        Shell.Current.Navigation.PushAsync(new DriversPage(), true);
        Shell.Current.FlyoutIsPresented = false;
    }

    private async void Close_Tapped(object sender, TappedEventArgs e)
    {
        var popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_16"),
                                         ResourceManagerHelper.GetTranslation("MainPage_17"),
                                         true, true);
        await Mopups.Services.MopupService.Instance.PushAsync(popup, true);
        // Continues only when the confirmation popup completes with true.
        if (await popup.PopupClosedTask)
        {

            await Mopups.Services.MopupService.Instance.PushAsync(new CustomDialogPage(
            ResourceManagerHelper.GetTranslation("MainPage_18"),
            ResourceManagerHelper.GetTranslation("MainPage_19"),
            false, false), true);
            // Each qualifying row gets seven writes, each followed by 500 ms, so shutdown waits
            // about 3.5 s per row; four rows take about 14 s.
            foreach (var item in BluetoothManager.syncTable)
            {
                // Rows whose car id or controller id equals this constant get no commands.
                if (item.CarID != "0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF" && item.ControllerID != "0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF")
                {

                    await BluetoothManager.Write(item.SyncID, "LIBRE", "");
                    await Task.Delay(500);

                    await BluetoothManager.Write(item.SyncID, "GASO", "0");
                    await Task.Delay(500);

                    await BluetoothManager.Write(item.SyncID, "REDU", "100");
                    await Task.Delay(500);
                    await BluetoothManager.Write(item.SyncID, "FRENO", "100");
                    await Task.Delay(500);
                    await BluetoothManager.Write(item.SyncID, "MOTO", "100");
                    await Task.Delay(500);
                    await BluetoothManager.Write(item.SyncID, "SILU", "");
                    await Task.Delay(500);
                    await BluetoothManager.Write(item.SyncID, "AUTO", "0");
                    await Task.Delay(500);
                }
            }


            // Observers learn of the close before the process ends.
            YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnApplicationClose);
            // With no ICloseApplication registered, the null-conditional call does nothing and the
            // app stays open behind the last dialog.
            DependencyService.Get<ICloseApplication>()?.CloseApplication();
        }
    }


    private void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {

    }

    /// <summary>
    /// Callers return as soon as this gives false, and it has already shown the not-connected
    /// dialog by then.
    /// </summary>
    private bool ConnectedControl()
    {
        if (!BluetoothManager.connected)
        {
            Mopups.Services.MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"),
                                                            ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorDescription"),
                                                            false, true), true);
            return false;
        }
        return true;
    }
}
