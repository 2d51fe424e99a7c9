// Stands in for the Plugin.BLE package (not served here): the types and members that
// Services/BluetoothManager.cs calls, with the package's own namespaces and names.
// What answers behind them is the simulated track control unit in TrackUnit.cs.
namespace Plugin.BLE
{
    using Plugin.BLE.Abstractions.Contracts;
    using Plugin.BLE.Simulation;

    public static class CrossBluetoothLE
    {
        /// <summary>
        /// Always gives the simulated adapter and track unit from the Simulation namespace, where
        /// Plugin.BLE gives the platform's own Bluetooth implementation.
        /// </summary>
        public static IBluetoothLE Current { get; } = SimulatedBluetooth.Instance;
    }
}

namespace Plugin.BLE.Abstractions
{
    /// <summary>
    /// Has only two states, where Plugin.BLE's enum also has Connecting and Limited.
    /// </summary>
    public enum DeviceState
    {
        Disconnected,
        Connected
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    using Plugin.BLE.Abstractions;
    using Plugin.BLE.Abstractions.EventArgs;

    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
        bool IsAvailable { get; }
        bool IsOn { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceEventArgs> DeviceConnectionLost;
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler ScanTimeoutElapsed;
        int ScanTimeout { get; set; }
        bool IsScanning { get; }
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync();
    }

    public interface IService
    {
        string Name { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        byte[] Value { get; }
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
        Task<bool> WriteAsync(byte[] data);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string message) : base(message)
        {
        }
    }
}
