/*
 * Drives a quick tour popup step that connects to a Bluetooth device and pairs it. On Appearing it
 * subscribes to three BluetoothManager events, and on Disappearing it removes them. If
 * CheckPermission grants access and starts Bluetooth, it waits, then connects with autoconnect on.
 * A ready connection sends MEMO. Replies update the status label, and every second message
 * containing "AT\r\n" runs the PARE exchange and reveals Next. Circuit GUIDs the device announces
 * are saved to the database if they are new.
 */
using Microsoft.Maui.ApplicationModel;
using Mopups.Pages;
using Mopups.Services;
using Plugin.BLE.Abstractions.Exceptions;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using System.Linq;


namespace Evvilio.Views.QuickTourSteps;


public partial class RaceQuickTourStep2PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    /// <summary>
    /// Counts "AT\r\n" messages. The first one moves it from 0 to 1, and the next resets it to 0
    /// and triggers pairing. Nothing else resets it, so the count carries over if the same instance
    /// reappears.
    /// </summary>
    private int reset = 0;
    public RaceQuickTourStep2PopUp()
    {
        InitializeComponent();
        Appearing += RaceQuickTourStep2PopUp_Appearing;
        Disappearing += RaceQuickTourStep2PopUp_Disappearing;
    }

    private async void RaceQuickTourStep2PopUp_Appearing(object sender, EventArgs e)
    {
        // Arrancar BLE en segundo plano
        try
        {
            // Subscribing before Connect lets the handlers catch events raised while connecting.
            BluetoothManager.OnConnectionReady += OnConnectedEvent;
            BluetoothManager.OnBLMessage += OnNewBLMessage;
            BluetoothManager.OnNewCircuit += OnNewCircuitEvent;
            // CheckPermission calls BluetoothManager.Start before it returns true, so Connect
            // always follows Start. Any exception here ends the attempt with no message shown.
            if (await CheckPermission())
            {
                await Task.Delay(5000);
                BluetoothManager.autoconnect = true;
                await BluetoothManager.Connect();
            }
        }
        catch (Exception)
        {
        }
    }
    private async void RaceQuickTourStep2PopUp_Disappearing(object sender, EventArgs e)
    {
        BluetoothManager.OnConnectionReady -= OnConnectedEvent;
        BluetoothManager.OnBLMessage -= OnNewBLMessage;
        BluetoothManager.OnNewCircuit -= OnNewCircuitEvent;
    }
    private async void OnNewCircuitEvent(object sender, string value)
    {
        // The list is reloaded on each announcement, and a GUID is inserted only when no stored
        // circuit has the same value. Repeated announcements of one circuit therefore add a single
        // row.
        var circuitList = await new CircuitController().GetList();

        if (circuitList.Where(d => d.GUID == value).Count() <= 0)
        {
            await new CircuitController().Insert(new CircuitDB { GUID = value, Nombre = "TORRENEX Home Cup", Connected = false });
        }
    }
    
    private void OnNewBLMessage(object sender, string msg)
    {
        // This check comes first, so a message containing both MEMO and "AT\r\n" only updates the
        // label and does not count toward pairing.
        if (msg.Contains("MEMO") || msg.Contains("ELIM"))
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lblSearching.Text = ResourceManagerHelper.GetTranslation("QuickTourPage_07");
            });
            return;
        }
        if (msg == "&OK,[PARE,01]\r\n")
        {
            return;
        }
        if (msg.Contains("AT\r\n"))
        {
            if( reset == 1)
            {
                // Pairing runs off the event thread because it takes about ten seconds. The label,
                // indicator and NextVisible changes are sent back to the main thread because they
                // touch the UI.
                Task.Run(async () =>
                {
                    reset = 0;
                    BluetoothManager.ClearQueue(); // Limpiar la cola de mensajes antes de DoPare
                    await DoPare();

                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        lblSearching.Text = ResourceManagerHelper.GetTranslation("QuickTourPage_08");
                        InnerActivityIndicator.IsVisible = false;
                        NextVisible = true;
                    });

                });
                return;
            }
            reset++;
        }
    }

    /// <summary>
    /// Pauses 5 s, writes PARE, then pauses another 5 s. The UI therefore changes at least 10 s
    /// after the triggering "AT" message.
    /// </summary>
    private async Task DoPare()
    {
        await Task.Delay(5000);
        await BluetoothManager.Write("01", "PARE");
        await Task.Delay(5000);
    }
    private async void OnConnectedEvent(object? sender, bool value)
    {
        // The answer to this MEMO request arrives through OnNewBLMessage, which then switches the
        // label text.
        await BluetoothManager.Write("01", "MEMO");
    }

    /// <summary>
    /// Returns true only after starting Bluetooth. On Android the major version, for example "12.1"
    /// → 12, selects location permission for 11 or lower and Bluetooth permission otherwise.
    /// Elsewhere, version 13 or higher needs the Bluetooth permission already granted, since
    /// nothing requests it.
    /// </summary>
    private async Task<bool> CheckPermission()
    {
        if (Device.RuntimePlatform == "Android")
        {
            var version = Microsoft.Maui.Devices.DeviceInfo.VersionString.Split(".")[0];
            if (Convert.ToInt32(version) <= 11)
            {
                if (await HardwarePermissionProvider.CheckPermissionLocation() == false)
                {
                    if (await HardwarePermissionProvider.SetLocationPermission())
                    {
                        await BluetoothManager.Start();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    await BluetoothManager.Start();
                    return true;
                }
            }
            // Android 12 o superior
            else
            {
                var permission = await new IAndroidBluetoothPermission().HasBluetoothPermission();
                if (permission != PermissionStatus.Granted)
                {
                    var value = await new IAndroidBluetoothPermission().GetAccessPermission();
                    if (value == PermissionStatus.Granted)
                    {
                        await BluetoothManager.Start();
                        return true;
                    }
                    else
                        return false;
                }
                else
                {
                    await BluetoothManager.Start();
                    return true;
                }
            }
        }
        else
        {
            var version = new IVersion().GetVersion().Split(".")[0];
            if (Convert.ToInt32(version) >= 13)
            {
                var permission = new IBluetoothPermission().HasBluetoothPermission();
                if (permission)
                {
                    await BluetoothManager.Start();
                    return true;
                }
                else
                    return false;
            }
            else
            {
                await BluetoothManager.Start();
                return true;
            }
        }
    }


    public Task LaunchAsync()
    {
        // Shows the page as a popup without animation, which raises Appearing and starts the
        // connection sequence.
        return MopupService.Instance.PushAsync(this, false);
    }
}
