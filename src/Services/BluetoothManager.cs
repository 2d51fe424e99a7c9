/*
 * Keeps a single Bluetooth LE link through Plugin.BLE in static state. Start wires the adapter
 * events. Connect then either retries a saved device id every three seconds or scans for devices
 * with matching names. Once connected, the handler subscribes to the first characteristic of a
 * named service and schedules a burst of setup commands. Outgoing frames wait in a shared queue:
 * MessageReceived drops the head on each accepted reply, writes the next one, and raises events
 * for pairing, version, PIT and readiness. The disconnect and connection-lost handlers unsubscribe
 * and reconnect while autoconnect is set. Connect does nothing until Start has set ble.
 */
using Microsoft.Maui.Controls;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Evvilio.Clases.Yeelight;
using Evvilio.Models;
using Evvilio.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Evvilio.Services {

    public static class BluetoothManager
    {
        /// <summary>
        /// Set by the connection-lost handler; while it is true, an "AT\r\n" reply raises
        /// OnConnected again.
        /// </summary>
        public static bool connectionLost = false;
        /// <summary>
        /// Id of the device now connected, cleared on disconnect; it is the reconnect target after
        /// a disconnect or a lost connection.
        /// </summary>
        public static Guid? connectedID = null;

        public static IBluetoothLE? ble = null;
        private static IAdapter? adapter;
        private static IDevice? device;
        private static ICharacteristic? characteristic;

        /// <summary>
        /// The connect, disconnect and lost handlers all check this flag, so repeated adapter
        /// events for one link are handled once.
        /// </summary>
        public static bool connected;

        /// <summary>
        /// Starts true and is set false only by a reply containing "&amp;OK,NO,[HPIT,01]".
        /// </summary>
        public static bool hasPIT = true;

        /// <summary>
        /// Result of VersionAccept on the last reply containing "Version".
        /// </summary>
        public static bool isUpdated = false;

        public static List<string> queueList = new List<string>();
        /// <summary>
        /// Emptied by ClearSync on each new connection.
        /// </summary>
        public static List<SyncTable> syncTable = new List<SyncTable>();

        /// <summary>
        /// Frames awaiting replies; the head is the frame already written. Every access takes the
        /// locker lock, because replies arrive on notification threads while writers enqueue from
        /// others.
        /// </summary>
        private static Queue<string> queue = new Queue<string>();
        private static int ATReset = 0;

        /// <summary>
        /// Collects incoming text from the message containing "Coche 1" up to the exact reply
        /// "&amp;OK,[PARE,01]\r\n", then is handed to OnPare.
        /// </summary>
        private static StringBuilder paired = new StringBuilder();
        private static bool initializePaired = false;

        /// <summary>
        /// Connect does nothing while this is false. Disconnect clears it so the disconnect handler
        /// does not reconnect; ButtonConnect and each successful connection set it again.
        /// </summary>
        public static bool autoconnect = true;
        /// <summary>
        /// Lock object guarding queue in Enqueue, ClearQueue and MessageReceived.
        /// </summary>
        private static object locker = true;

        public static EventHandler<string> OnBLMessage;
        public static EventHandler<bool> OnQueueEmpty;
        public static EventHandler<bool> OnTimeOut;
        public static EventHandler<string> OnNewCircuit;
        public static EventHandler<string> OnConnected;
        public static EventHandler<bool> OnDisconnected;

        public static EventHandler<string> OnVersion;
        public static EventHandler<bool> OnVersionUpdated;

        public static EventHandler<bool> OnHasPIT;
        public static EventHandler<StringBuilder> OnPare;
        public static EventHandler<bool> OnConnectionReady;

        /// <summary>
        /// Target of the last Connect call. Null means scan mode: BLFound connects only then, and
        /// the connected handler raises OnNewCircuit only then.
        /// </summary>
        private static Guid? deviceID = null;

        /// <summary>
        /// On Android, the major number of the OS version string picks the path. Majors up to 11
        /// ask for location permission; later ones ask for Bluetooth permission. For example,
        /// "13.0" gives 13, the Bluetooth path. The Android branch returns without calling Start.
        /// Other platforms call Start once permission holds, and check IBluetoothPermission only
        /// from major 13 upward.
        /// </summary>
        public static async Task<bool> CheckPermission()
        {
            if (Microsoft.Maui.Controls.Device.RuntimePlatform == "Android")
            {
                int SDK = Convert.ToInt32(Microsoft.Maui.Devices.DeviceInfo.VersionString.Split(new string[] { "." }, StringSplitOptions.None)[0]);
                if (SDK <= 11)
                {
                    bool permissionStatus = await HardwarePermissionProvider.CheckPermissionLocation();
                    if (!permissionStatus)
                    {
                        bool allow = await HardwarePermissionProvider.SetLocationPermission();
                        if (allow == true)
                        {
                            return true;
                        }
                        else
                            return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    Microsoft.Maui.ApplicationModel.PermissionStatus status = await new IAndroidBluetoothPermission().HasBluetoothPermission();
                    if (status != PermissionStatus.Granted)
                    {
                        var result = await new IAndroidBluetoothPermission().GetAccessPermission();
                        if (result == PermissionStatus.Granted)
                        {
                            return true;
                        }
                        else
                            return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            else
            {
                int SDK = Convert.ToInt32(new IVersion().GetVersion().Split(new string[] { "." }, StringSplitOptions.None)[0]);
                if (SDK >= 13)
                {
                    IBluetoothPermission bt = new IBluetoothPermission();
                    if (bt.HasBluetoothPermission())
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

        /// <summary>
        /// The ble null check makes the handlers subscribe only once, however often Start is
        /// called. A scan stops after 30 seconds and raises Adapter_ScanTimeoutElapsed.
        /// </summary>
        public static async Task Start()
        {
            try
            {
                if (ble == null)
                {
                    ble = CrossBluetoothLE.Current;
                    adapter = CrossBluetoothLE.Current.Adapter;
                    adapter.DeviceDisconnected += Adapter_DeviceDisconnected;
                    adapter.DeviceConnected += Adapter_DeviceConnected;
                    ble.Adapter.DeviceConnectionLost += Adapter_DeviceConnectionLost;
                    adapter.DeviceDiscovered += (s, a) => BLFound(a.Device!);
                    adapter.ScanTimeout = 30000;
                    adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
                }

            }
            catch (Exception ex)
            {

            }
        }
        public static async Task ButtonConnect(Guid? _deviceID)
        {
            autoconnect = true;
            await Connect(_deviceID);
        }
        public static async Task Connect(Guid? _deviceID = null)
        {
            if (autoconnect == true)
                try
                {
                    // The timer below reads this static field on every tick. A later Connect call
                    // therefore also changes the target of a timer that is already running.
                    deviceID = _deviceID;
                    var currentApp = Microsoft.Maui.Controls.Application.Current;

                    if (_deviceID != null)
                    {
                        // Fires every 3 seconds. Each tick starts an unawaited background attempt,
                        // so attempts can overlap while one is still in progress.
                        currentApp.Dispatcher.StartTimer(new TimeSpan(0, 0, 0, 3), delegate
                        {
                            _ = Task.Run(async () =>
                            {
                                if (ble != null && ble.IsAvailable && ble.IsOn)
                                {
                                    _ = await adapter.ConnectToKnownDeviceAsync(deviceID.Value);
                                }
                            });
                            // Returning false stops the timer. The value is read at each tick, so
                            // once the connected handler sets connected, the retries end at the
                            // next tick.
                            return !connected;
                        });
                    }
                    else
                    {
                        // Scan mode: devices found are passed to BLFound. Scanning is not
                        // restarted while a scan is running.
                        if (ble != null && ble.IsAvailable && ble.IsOn && !ble.Adapter.IsScanning){
                            await adapter.StartScanningForDevicesAsync();
                        }
                    }
                }catch(Exception){

                }
        }

        /// <summary>
        /// Runs the setup on a background task so the adapter event returns at once. If the service
        /// lookup or the subscription throws, connected is reset, so a later connected event can
        /// try again.
        /// </summary>
        private static void Adapter_DeviceConnected(object? sender, DeviceEventArgs e)
        {

            _ = Task.Run(async () =>
            {
                try
                {
                    if (connected == false)
                    {
                        // The queue is emptied before connected is set. Replies from the new link
                        // then cannot dequeue frames left over from the previous link.
                        ClearQueue();
                        ClearSync();
                        connected = true;
                        device = e.Device;
                        connectedID = e.Device.Id;

                        if (adapter!.IsScanning)
                        {
                            await adapter.StopScanningForDevicesAsync();
                        }

                        if (deviceID == null)
                        {
                            OnNewCircuit?.Invoke("", device!.Id.ToString());
                        }


                        // First throws when no service has this name; the catch below then treats
                        // the connection as failed.
                        IService _service = (await e.Device.GetServicesAsync()).Where(d => d.Name == "TI SensorTag Smart Keys").First();
                        IReadOnlyList<ICharacteristic> charac = await _service.GetCharacteristicsAsync();

                        characteristic = null;
                        characteristic = charac[0];
                        // The handler is subscribed before StartUpdatesAsync so that no early
                        // notification is missed.
                        characteristic.ValueUpdated += MessageReceived!;
                        adapter = (IAdapter?)sender;

                        await characteristic.StartUpdatesAsync();
                        YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnConnected);

                        paired.Clear();

                        autoconnect = true;


                        // StartConfiguration is not awaited; it runs its own delayed task.
                        StartConfiguration();
                        MainThread.BeginInvokeOnMainThread(() => OnConnected?.Invoke("", device!.Id.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    connected = false;
                    if (characteristic != null) characteristic.ValueUpdated -= MessageReceived!;

                }
            });
        }

        /// <summary>
        /// Waits 10 seconds, then queues four commands. Enqueue writes a frame only when the queue
        /// was empty, so PARE goes out at once. HPIT, VERS and INF1 are each written by
        /// MessageReceived after an accepted reply to the frame before.
        /// </summary>
        private static void StartConfiguration()
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(10000);
                await Write("01", "PARE", "");
                await Write("01", "HPIT", ""); // Get information PIT
                await Write("01", "VERS", ""); // Get the version
                await Write("01", "INF1", "");
            });
        }
        /// <summary>
        /// Handles only a link marked connected. It clears the queue and unsubscribes, then
        /// reconnects to the saved id on the main thread if autoconnect is still set and the radio
        /// is on. The id is copied into tmpConnected because connectedID is cleared first.
        /// </summary>
        private static void Adapter_DeviceDisconnected(object? sender, DeviceEventArgs e)
        {
            try
            {
                if (connected)
                {
                    ClearQueue();
                    characteristic!.ValueUpdated -= MessageReceived!;
                    adapter!.DisconnectDeviceAsync(device);
                    characteristic.StopUpdatesAsync();
                    connected = false;
                    Guid? tmpConnected = new Guid(connectedID.ToString()!);
                    connectedID = null;
                    OnDisconnected?.Invoke("", true);
                    if (autoconnect)
                    {
                        if (ble!.IsAvailable && ble.IsOn)
                        {
                            Device.InvokeOnMainThreadAsync(async () =>
                            {
                                await Connect(tmpConnected);
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Unlike a normal disconnect, this keeps connectedID and the queue. It flags
        /// connectionLost so that the device's "AT\r\n" reply raises OnConnected, then retries the
        /// same id through Connect.
        /// </summary>
        private static void Adapter_DeviceConnectionLost(object? sender, DeviceEventArgs e)
        {
            try
            {
                if (connected)
                {
                    connectionLost = true;
                    connected = false;
                    characteristic!.ValueUpdated -= MessageReceived!;
                    characteristic.StopUpdatesAsync();

                    OnDisconnected?.Invoke("", true);

                    Connect(connectedID);
                }
            }
            catch (Exception er)
            {


            }
        }

        /// <summary>
        /// autoconnect is cleared before disconnecting, so the disconnect handler that follows does
        /// not reconnect. Does nothing unless the device reports state Connected.
        /// </summary>
        public static async Task Disconnect()
        {
            if (connected && device!.State == DeviceState.Connected)
            {
                autoconnect = false;
                await adapter!.DisconnectDeviceAsync(device);
            }
        }

        /// <summary>
        /// Queues a frame; the first in line is written at once, each next one when the one before is
        /// answered. A failed write empties the queue, so later frames are not left waiting.
        /// </summary>
        private static async Task Enqueue(string str, Func<Task> write)
        {
            bool first;
            lock (locker)
            {
                queue.Enqueue(str);
                // first is computed inside the lock, so exactly one caller sees the queue go from
                // empty to one frame and writes it. For example, with an empty queue, PARE makes
                // the count 1 and is written, while HPIT makes it 2 and only waits.
                first = queue.Count == 1;
            }
            if (first)
            {
                try
                {
                    await write();
                }
                catch
                {
                    // The failed frame is dropped along with the rest, and the exception goes back
                    // to the caller.
                    ClearQueue();
                    throw;
                }
            }
        }

        public static void ClearQueue()
        {
            lock (locker)
                queue.Clear();
        }


        public static void ClearSync()
        {
            syncTable.Clear();
        }

        public static void AddSync(SyncTable sync)
        {
            syncTable.Add(sync);
        }

        /// <summary>
        /// While no link is up, every 30-second timeout restarts the scan, so scanning repeats
        /// until something connects. OnTimeOut is raised on each restart.
        /// </summary>
        private static async void Adapter_ScanTimeoutElapsed(object? sender, EventArgs e)
        {
            if (!connected && !ble!.Adapter.IsScanning)
            {
                await adapter!.StartScanningForDevicesAsync();
                OnTimeOut?.Invoke("", true);
            }
        }

        /// <summary>
        /// Acts only in scan mode, with no link, on devices whose names contain "PISTA_OK" or
        /// "SCX". On DeviceConnectionException, Connect is called with the null deviceID, which
        /// starts a new scan if none is running.
        /// </summary>
        private static async void BLFound(IDevice a)
        {
            if (connected == false && a != null && a.Name != null && deviceID == null)
            {
                if (a.Name.Contains("PISTA_OK") || a.Name.Contains("SCX"))
                {
                    try
                    {

                        _ = await adapter!.ConnectToKnownDeviceAsync(a.Id);
                    }
                    catch (Plugin.BLE.Abstractions.Exceptions.DeviceConnectionException)
                    {
                        await Connect(deviceID);
                    }catch(Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Every notification is decoded as UTF-8 and raised through OnBLMessage, whether or not
        /// MessageAccept accepts it.
        /// </summary>
        private static void MessageReceived(object? o, CharacteristicUpdatedEventArgs args)
        {
            try
            {
                byte[] data = args.Characteristic.Value;
                string msg = Encoding.UTF8.GetString(data);
               
                OnBLMessage?.Invoke(msg, msg);

                // recolecta los msg de pare
                if (initializePaired)
                {

                    // This check runs before the "Coche 1" check below. The message that starts
                    // the collection is therefore appended only once, by that branch.
                    paired.Append(msg);
                }

                // Reset all commands to the system (As arduino when is Reset receives back AT message to unlock the system)
                if (msg.Contains("AT\r\n"))
                {
                    ClearQueue();
                    // connectionLost is not reset here, so each later "AT\r\n" reply raises
                    // OnConnected again.
                    if(connectionLost == true)
                    {
                        OnConnected?.Invoke("", device!.Id.ToString());

                    }
                }


                if (initializePaired == false && msg.Contains("Coche 1"))
                {
                    paired.Clear();
                    initializePaired = true;
                    paired.Append(msg);
                }

                // A message with none of the accepted tokens neither advances the queue nor raises
                // the events below.
                if (MessageAccept(msg))
                {
                    if (msg.Contains("APAGADO"))
                        return;

                    if (msg.Contains("INF1"))
                    {
                        OnConnectionReady?.Invoke(msg, true);

                    }


                    if (msg.Contains("&OK,NO,[HPIT,01]"))
                    {
                        hasPIT = false;
                        OnHasPIT?.Invoke(msg, false);
                    }

                    // An exact match, including the CRLF. OnPare receives the same StringBuilder
                    // instance, whose content is cleared on the next "Coche 1" or on connection.
                    if (msg == "&OK,[PARE,01]\r\n")
                    {
                        initializePaired = false;
                        OnPare?.Invoke(null, paired);
                    }

                    if (msg.Contains("Version"))
                    {
                        OnVersion?.Invoke("", msg);

                        if (!string.IsNullOrEmpty(msg))
                        {
                            // The second space-separated token is checked. For example, "Version
                            // P-04.20\r\n" gives "P-04.20\r\n", which contains "P-04.20", so
                            // isUpdated becomes true; Contains makes the trailing CRLF harmless.
                            string[] ver = msg.Split(new string[] { " " }, StringSplitOptions.None);
                            if (ver.Length > 1)
                            {
                                bool result = VersionAccept(ver[1]);
                                if (result == true)
                                {
                                    isUpdated = result;
                                    OnVersionUpdated?.Invoke("", true);
                                }
                                else
                                {
                                    isUpdated = result;
                                    OnVersionUpdated?.Invoke("", false);
                                }
                            }
                        }
                    }
                    // Any accepted message removes the head, not only a reply to that frame. The
                    // next head is read under the lock, but its write is posted to the main thread
                    // and runs later.
                    lock (locker)
                    if (queue.Count > 0) // dequeue is done here to be synchronized with responses
                    {
                        queue.Dequeue();
                        if (queue.Count > 0)
                        {
                            List<byte> write = new List<Byte>(Encoding.UTF8.GetBytes(queue.Peek()));

                            MainThread.BeginInvokeOnMainThread(async () =>
                            {
                                await characteristic!.WriteAsync(write.ToArray());
                            });
                        }
                        else
                        {
                            OnQueueEmpty?.Invoke("", true);
                        }

                    }
                }
            }catch(Exception ex)
            {
                var st = new StackTrace(ex, true);
                var frame = st.GetFrame(0);
                var line = frame!.GetFileLineNumber();
            }
        }

        private static void SendMessage2BT(string msg)
        {

        }

        /// <summary>
        /// Builds "#{pare},{msg} {value}\r\n". For example, Write("01", "PARE", "") gives "#01,PARE
        /// \r\n", with a space before the CRLF. Any msg containing "VERS" sends ".VERS\r\n" instead
        /// and ignores pare and value. Errors rethrown by Enqueue end here.
        /// </summary>
        public static async Task Write(string pare, string msg, string value = "")
        {
            try
            {
                List<Byte> write;

                if (!msg.Contains("VERS"))
                {
                    write = new List<byte>(Encoding.UTF8.GetBytes($"#{pare},{msg} {value}\r\n"));
                }
                else
                {
                    write = new List<byte>(Encoding.UTF8.GetBytes($".VERS\r\n"));
                }

                string str = Encoding.UTF8.GetString(write.ToArray());
                if(!String.IsNullOrEmpty(str))
                {
                    await Enqueue(str, () => characteristic!.WriteAsync(write.ToArray()));
                }
            }catch(Exception ex)
            {
                var st = new StackTrace(ex, true);
                var frame = st.GetFrame(0);
                var line = frame!.GetFileLineNumber();
            }
        }

        /// <summary>
        /// Updates d.GeneralStatus to match the command before sending it. MOTO with "100" clears
        /// Stopped, and any other value sets it. GASO with "0" clears NoFuel. A non-numeric FRENO
        /// or REDU value throws in Convert.ToInt32, so nothing is queued. The frame is addressed by
        /// d.carid.
        /// </summary>
        public static async Task WriteCarSetting(Drivers d, string msg, string value = "")
        {
            try
            {
                switch (msg)
                {
                    case "FRENO":
                        d.GeneralStatus.Brake = Convert.ToInt32(value);
                        break;

                    case "REDU":
                        d.GeneralStatus.Power = Convert.ToInt32(value);
                        break;

                    case "MOTO":
                        if (value != "100")
                            d.GeneralStatus.Stopped = true;
                        else
                            d.GeneralStatus.Stopped = false;
                        break;

                    case "GASO":
                        if (value != "0")
                            d.GeneralStatus.NoFuel = true;
                        else
                            d.GeneralStatus.NoFuel = false;
                        break;

                    case "STOP":
                        d.GeneralStatus.Stopped = true;
                        break;

                    case "LIBRE":
                        d.GeneralStatus.Stopped = false;
                        break;
                    case "FINF":
                        d.GeneralStatus.Training = true;
                        break;

                    case "SILU":
                        d.GeneralStatus.LightsOn = true;
                        break;

                    case "NOLU":
                        d.GeneralStatus.LightsOn = false;
                        break;

                    default:
                        break;
                }

                List<Byte> write = new List<Byte>(Encoding.UTF8.GetBytes($"#{d.carid},{msg} {value}\r\n"));

                string str = Encoding.UTF8.GetString(write.ToArray());

                if (!String.IsNullOrEmpty(str))
                {
                    // The write delegate runs on the main thread, and Enqueue awaits it.
                    await Enqueue(str, () => MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await characteristic!.WriteAsync(write.ToArray());
                    }));
                }

            }catch(Exception ex)
            {
                var st = new StackTrace(ex, true);
                var frame = st.GetFrame(0);
                var line = frame!.GetFileLineNumber();
            }
        }

        /// <summary>
        /// Writes straight to the characteristic without the queue. An accepted reply still removes
        /// the current queue head.
        /// </summary>
        public static async Task WriteDirectTesting(string pare, string msg, string value)
        {
            List<Byte> write = new List<byte>(Encoding.UTF8.GetBytes($"#{pare},{msg} {value}\r\n"));
            await characteristic!.WriteAsync(write.ToArray());
        }

        /// <summary>
        /// Sends msg followed only by CRLF, without the "#" header or the queue.
        /// </summary>
        public static async Task WriteDirectSYSTEMTesting(string msg)
        {
            List<Byte> write = new List<byte>(Encoding.UTF8.GetBytes($"{msg}\r\n"));
            await characteristic!.WriteAsync(write.ToArray());
        }

        /// <summary>
        /// Tokens are matched as substrings, so "LIBR" already matches any message that "LIBRE"
        /// would.
        /// </summary>
        const string acceptedCommand = "HPIT,FREN,REDU,SILU,NOLU,AUTO,LIBR,LIBRE,STOP,CUAN,SILE,"+
                                   "PARE,ELIM,CLEAR,MOTO,EMPA,APAGADO,MEMO,"+
                                   "VERS,Version,NOLE,GASO,FUEL,INF1,INF2,PLAY,FINF,INIC";

        const string acceptedVersions = "P-04.16,P-04.1A,P-04.18,P-04.1B,P-04.19,P-04.20";

        /// <summary>
        /// Returns true if command contains any token. For example, "&amp;OK,[PARE,01]\r\n"
        /// contains "PARE", so it is accepted.
        /// </summary>
        private static bool MessageAccept(string command)
        {
            foreach (var item in acceptedCommand.Split(new string[] { "," }, StringSplitOptions.None))
            {
                if (command.Contains(item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Substring test against acceptedVersions; a version containing none of them returns
        /// false.
        /// </summary>
        private static bool VersionAccept(string version)
        {
            foreach (var item in acceptedVersions.Split(new string[] { "," }, StringSplitOptions.None))
            {
                if (version.Contains(item))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
