// Stands in for the device behind Plugin.BLE: the phone's Bluetooth adapter and ONE track control
// unit in range, answering over its UART characteristic as the app's Services/BluetoothManager.cs
// and its callers expect (frames "#<addr>,<CMD> <value>\r\n" and ".VERS\r\n"; one reply naming each
// command it knows). Cars switched on/off and laps come from outside: TrackUnit.Current.Send(text).
using System.Text;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE.Simulation
{
    /// <summary>The phone's Bluetooth: always on; a scan finds the one unit in range.</summary>
    public class SimulatedBluetooth : IBluetoothLE, IAdapter
    {
        public static SimulatedBluetooth Instance { get; } = new SimulatedBluetooth();

        private int scans;

        public IAdapter Adapter => this;
        public bool IsAvailable => true;
        public bool IsOn => true;

        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceEventArgs> DeviceConnectionLost;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler ScanTimeoutElapsed;

        public int ScanTimeout { get; set; } = 10000;
        public bool IsScanning { get; private set; }

        public Task StartScanningForDevicesAsync()
        {
            IsScanning = true;
            int scan = ++scans;
            _ = Task.Run(async () =>
            {
                DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = TrackUnit.Current });
                await Task.Delay(ScanTimeout);
                if (IsScanning && scan == scans)
                {
                    IsScanning = false;
                    ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
                }
            });
            return Task.CompletedTask;
        }

        public Task StopScanningForDevicesAsync()
        {
            IsScanning = false;
            return Task.CompletedTask;
        }

        public Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid)
        {
            TrackUnit unit = TrackUnit.Current;
            if (deviceGuid != unit.Id)
                throw new DeviceConnectionException($"No device {deviceGuid} in range");
            lock (unit)
            {
                if (unit.State == DeviceState.Connected)
                    return Task.FromResult<IDevice>(unit);
                unit.State = DeviceState.Connected;
            }
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = unit });
            return Task.FromResult<IDevice>(unit);
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            if (device is TrackUnit unit && unit.State == DeviceState.Connected)
            {
                unit.State = DeviceState.Disconnected;
                unit.Notifying = false;
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = unit });
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The track control unit: one service ("TI SensorTag Smart Keys", UUID FFE0) whose one
    /// characteristic takes the commands and notifies the replies, one string a notification.
    /// Its slot memory links each slot ("01".."06") to a car id and a controller id.
    /// </summary>
    public class TrackUnit : IDevice, IService, ICharacteristic
    {
        public static TrackUnit Current { get; } = new TrackUnit();

        private const string Free = "0XFF,0XFF,0XFF,0XFF,0XFF,0XFF,0XFF,0XFF,0XFF,0XFF";
        private static readonly string[] Known = { "PARE", "HPIT", "INF1", "EMPA", "MEMO", "ELIM", "REDU", "FRENO",
            "MOTO", "STOP", "LIBRE", "GASO", "SILU", "NOLU", "SILE", "AUTO", "FINF" };

        private readonly string[] cars = Enumerable.Repeat(Free, 6).ToArray();
        private readonly string[] controllers = Enumerable.Repeat(Free, 6).ToArray();
        private Task delivery = Task.CompletedTask;

        public Guid Id { get; } = new Guid("5ca1ab1e-0000-4000-8000-00000000ffe0");
        public string Name => "PISTA_OK";
        string IService.Name => "TI SensorTag Smart Keys";
        public DeviceState State { get; internal set; }
        internal bool Notifying { get; set; }

        /// <summary>Whether the track has a pit lane (HPIT answers "&amp;OK,NO,[HPIT,01]" without one).</summary>
        public bool HasPit { get; set; } = true;
        /// <summary>The firmware that ".VERS" reports.</summary>
        public string Firmware { get; set; } = "P-04.20";

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        public byte[] Value { get; private set; } = Array.Empty<byte>();

        public Task<IReadOnlyList<IService>> GetServicesAsync() => Task.FromResult<IReadOnlyList<IService>>(new IService[] { this });
        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() => Task.FromResult<IReadOnlyList<ICharacteristic>>(new ICharacteristic[] { this });

        public Task StartUpdatesAsync()
        {
            Notifying = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            Notifying = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends text as one notification, after those sent before it; dropped (false) while the
        /// phone is not connected with notifications on. The host's "track TEXT" comes here.
        /// </summary>
        public bool Send(string text)
        {
            lock (cars)
            {
                delivery = delivery.ContinueWith(_ =>
                {
                    if (State != DeviceState.Connected || !Notifying)
                        return;
                    Value = Encoding.UTF8.GetBytes(text);
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
                }, TaskScheduler.Default);
            }
            return State == DeviceState.Connected && Notifying;
        }

        public Task<bool> WriteAsync(byte[] data)
        {
            if (State != DeviceState.Connected)
                return Task.FromResult(false);
            string frame = Encoding.UTF8.GetString(data).TrimEnd('\r', '\n');
            Console.WriteLine($"[track] {frame}"); // what the unit receives, as the bulbs print their state
            lock (cars)
            {
                Answer(frame);
            }
            return Task.FromResult(true);
        }

        private void Answer(string frame)
        {
            if (frame == ".VERS")
            {
                Send($"Version {Firmware}\r\n");
                return;
            }
            int comma = frame.IndexOf(',');
            if (!frame.StartsWith("#") || comma < 0)
                return;
            string address = frame.Substring(1, comma - 1);
            string[] words = frame.Substring(comma + 1).Split(' ', 2);
            string command = words[0];
            string value = words.Length > 1 ? words[1].Trim() : "";
            if (!Known.Contains(command))
                return;

            switch (command)
            {
                case "PARE":
                    for (int i = 0; i < cars.Length; i++)
                        Send($"Coche {i + 1}, {cars[i]} Mando {i + 1} {controllers[i]}\r\n");
                    break;
                case "HPIT":
                    if (!HasPit)
                    {
                        Send($"&OK,NO,[HPIT,{address}]\r\n");
                        return;
                    }
                    break;
                case "EMPA":
                    int slot = Array.IndexOf(cars, Free);
                    if (slot < 0)
                    {
                        Send("&EMPA ERROR\r\n");
                        return;
                    }
                    cars[slot] = NewId();
                    controllers[slot] = NewId();
                    Send($"&EMPA 0{slot + 1},{cars[slot]}-{controllers[slot]}");
                    Send("\r\n");
                    return;
                case "MEMO":
                case "ELIM":
                    for (int i = 0; i < cars.Length; i++)
                    {
                        if (command == "MEMO" || value == (i + 1).ToString())
                        {
                            cars[i] = Free;
                            controllers[i] = Free;
                        }
                    }
                    // The unit restarts after changing its memory; its radio greets twice.
                    Send($"&OK,[{command},{address}]\r\n");
                    Send("AT\r\n");
                    Send("AT\r\n");
                    return;
            }
            Send($"&OK,[{command},{address}]\r\n");
        }

        private static string NewId() =>
            string.Join(",", Enumerable.Range(0, 10).Select(_ => $"0X{Random.Shared.Next(0, 255):X2}"));
    }
}
