namespace Evvilio.Services
{
    /// <summary>
    /// Closes the app as the phone's own exit would.
    /// </summary>
    public class ICloseApplication
    {
        public void CloseApplication()
        {
            Application.Current?.Quit();
        }
    }

    /// <summary>
    /// Subscribes the device to the push-notification topic of discounts (the phone's messaging service).
    /// </summary>
    public interface IFirebaseAnalyticsService
    {
        void SubscribeFCMToDiscount();
        void UnSubscribeFCMToDiscount();
    }

    /// <summary>
    /// The OS version, e.g. "17.2".
    /// </summary>
    public class IVersion
    {
        public string GetVersion()
        {
            return DeviceInfo.Current.VersionString;
        }
    }

    /// <summary>
    /// Bluetooth runtime permission (Android 12 and later).
    /// </summary>
    public class IAndroidBluetoothPermission
    {
        public Task<PermissionStatus> HasBluetoothPermission()
        {
            return HardwarePermissionProvider.Check<Permissions.Bluetooth>();
        }

        public Task<PermissionStatus> GetAccessPermission()
        {
            return HardwarePermissionProvider.Request<Permissions.Bluetooth>();
        }
    }

    /// <summary>
    /// Bluetooth permission on iOS 13 and later.
    /// </summary>
    public class IBluetoothPermission
    {
        public bool HasBluetoothPermission()
        {
            return HardwarePermissionProvider.Check<Permissions.Bluetooth>().Result == PermissionStatus.Granted;
        }
    }

    /// <summary>
    /// Checks and asks for the location, media and camera permissions. A platform without runtime
    /// permissions answers Granted.
    /// </summary>
    public static class HardwarePermissionProvider
    {
        public static async Task<bool> CheckPermissionLocation() => await Check<Permissions.LocationWhenInUse>() == PermissionStatus.Granted;
        public static async Task<bool> SetLocationPermission() => await Request<Permissions.LocationWhenInUse>() == PermissionStatus.Granted;
        public static async Task<bool> CheckPermissionMedia() => await Check<Permissions.Photos>() == PermissionStatus.Granted;
        public static async Task<bool> SetMediaPermission() => await Request<Permissions.Photos>() == PermissionStatus.Granted;
        public static async Task<bool> CheckPermissionCamera() => await Check<Permissions.Camera>() == PermissionStatus.Granted;
        public static async Task<bool> SetCameraPermission() => await Request<Permissions.Camera>() == PermissionStatus.Granted;

        internal static async Task<PermissionStatus> Check<T>() where T : Permissions.BasePermission, new()
        {
            try
            {
                return await Permissions.CheckStatusAsync<T>();
            }
            catch (NotImplementedException)
            {
                return PermissionStatus.Granted;
            }
        }

        internal static async Task<PermissionStatus> Request<T>() where T : Permissions.BasePermission, new()
        {
            try
            {
                return await Permissions.RequestAsync<T>();
            }
            catch (NotImplementedException)
            {
                return PermissionStatus.Granted;
            }
        }
    }
}
