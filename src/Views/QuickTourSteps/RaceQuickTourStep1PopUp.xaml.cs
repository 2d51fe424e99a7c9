/*
 * First step of the race quick tour, shown as a popup. Creating it wipes the stored circuits,
 * cars, car assignments and drivers, then wires up the permissions button. Pressing that button
 * checks or requests the platform's location or Bluetooth permission. Once that passes, it starts
 * the Bluetooth manager, relabels and disables the button, and enables moving on. LaunchAsync is
 * what puts the page on screen.
 */
using Microsoft.Maui.Devices;
using Evvilio.Views.QuickTourSteps;

namespace Evvilio.Views.QuickTourSteps;

public partial class RaceQuickTourStep1PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public RaceQuickTourStep1PopUp()
    {
        InitializeComponent();

        // Each controller clears its own data as soon as the page is built, so the tour begins
        // with no stored race data.
        Models.Database.CircuitController circuitController = new();
        circuitController.DeleteAll();

        Models.Database.CarController carController = new();
        carController.DeleteAll();
        carController.DeleteAllAssigment();

        Models.Database.DriverController driverController = new();
        driverController.DeleteAll();

        // The command wraps the async handler so each tap runs the permission flow.
        buttonPermissions.Command = new Command(async () => await _PermissionsCommand());
    }


    /// <summary>
    /// The page pushes itself onto the Mopups popup stack with animation turned off.
    /// </summary>
    public Task LaunchAsync() => Mopups.Services.MopupService.Instance.PushAsync(this, false);

    async Task _PermissionsCommand()
    {
        try
        {
            if (await CheckPermission())
            {
                // UI properties are changed through the main thread because the awaited permission
                // work may resume on another thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    buttonPermissions.Text = Helper.ResourceManagerHelper.GetTranslation("QuickTourPage_24", false);
                    buttonPermissions.IsEnabled = false;
                });
                // The next step is enabled only once the permission check has returned true.
                NextEnable();
            }
            else
            {
                await CheckPermission();
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Returns true only after the Bluetooth manager has been started, and false when a requested
    /// permission is refused.
    /// </summary>
    async Task<bool> CheckPermission()
    {
        if (Device.RuntimePlatform == "Android")
        {
            // The major version is the text before the first dot, so "12.1" gives 12: versions 11
            // or lower go through the location permission, and newer ones go through the Bluetooth
            // permission.
            if (Convert.ToInt32(DeviceInfo.Current.VersionString.Split(".")[0]) <= 11)
            {
                if (!await Services.HardwarePermissionProvider.CheckPermissionLocation())
                {
                    if (await Services.HardwarePermissionProvider.SetLocationPermission())
                    {
                        await Services.BluetoothManager.Start();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    await Services.BluetoothManager.Start();
                    return true;
                }
            }
            else
            {
                // When not yet granted, the permission is requested once and Bluetooth starts only
                // on a grant; an existing grant skips the request.
                PermissionStatus status = await new Services.IAndroidBluetoothPermission().HasBluetoothPermission();

                if (status != PermissionStatus.Granted)
                {
                    status = await new Services.IAndroidBluetoothPermission().GetAccessPermission();
                    if (status == PermissionStatus.Granted)
                    {
                        await Services.BluetoothManager.Start();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                await Services.BluetoothManager.Start();
                return true;
            }
        }
        else
        {
            // Off Android, version 13 or above needs an existing Bluetooth permission, which is
            // only checked here and never requested; below 13, Bluetooth starts with no check.
            if (Convert.ToInt32(new Services.IVersion().GetVersion().Split(".")[0]) >= 13)
            {
                if (new Services.IBluetoothPermission().HasBluetoothPermission())
                {
                    await Services.BluetoothManager.Start();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                await Services.BluetoothManager.Start();
                return true;
            }
        }
    }
}
