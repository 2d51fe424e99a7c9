/*
 * Starts the app by registering the component license, merging style dictionaries sized for the
 * screen, starting audio and copying the stored configuration into GlobalSettings. It writes
 * defaults and a first widget profile when they are missing, applies the saved culture and then
 * shows the shell. Any startup exception replaces the shell with a page showing its message. On
 * sleep the volume goes to zero, and on resume the stored volume returns and Bluetooth tries to
 * reconnect to the first saved circuit.
 */
namespace Evvilio;

using Microsoft.Maui.Controls;
using Evvilio.Clases;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Platform.Services;
using Evvilio.Services;
using Evvilio.Views;

public partial class App : Application {
    /// <summary>
    /// These are the limits used by IsASmallDevice, and a screen counts as small only when both
    /// dimensions fall within them.
    /// </summary>
    const int smallWightResolution = 768;
    const int smallHeightResolution = 1280;
    public App() {
        try {
            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

            InitializeComponent();
            // This runs before MainPage is created, so the shell's pages are built with the
            // size-specific dictionaries already merged.
            LoadStyles();

            //Configuración play music
            Music.Initialize();

            AudioService.Initialize();

            var ctrlConfig = new ConfigController();
            ConfigDB config = ctrlConfig.Get().Result;

            // Background music starts off whatever the stored setting says, and the other globals
            // copy the stored configuration.
            GlobalSettings.BackgroundMusic = false;
            GlobalSettings.SelectedMusic = config.SelectedMusic;
            GlobalSettings.RaceScreenSize = config.RaceScreenSize;
            GlobalSettings.FirstTimeOnline = config.FirstTimeOnline;
            GlobalSettings.isAnalogic = config.IsAnalogic;
            GlobalSettings.AlreadyPlayedAnalogic = config.AlreadyPlayedAnalogic;
            GlobalSettings.AlreadyShowVersionBanner = config.AlreadyShowNewVersion;
            GlobalSettings.UpdatedToNewSyncSystem = config.UpdatedToNewSyncSystem;

            // If either first-run flag is unset, the globals are reset and defaults are written,
            // and the configuration is read again below so the culture comes from those defaults.
            if (!config.FirstTimeConfigured || !config.FirstTimeConfiguredVersionControl) {
                GlobalSettings.BackgroundMusic = false;
                GlobalSettings.SelectedMusic = "";
                GlobalSettings.isAnalogic = false;
                ctrlConfig.SetDefaultConfig().Wait();
            }

            try {
                config = ctrlConfig.Get().Result;
                // Only "es" maps to "es-ES", and every other code sets "en-US"; if reading the
                // config or building the culture throws, the culture stays as it was and startup
                // continues.
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(config.Language);
                Evvilio.Resources.AppResources.Culture = ci;
                System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
                if (config.Language == "es")
                    GlobalSettings.Language = "es-ES";
                else
                    GlobalSettings.Language = "en-US";
            } catch (Exception) {


            }

            var ctrlWidget = new WidgetController();
            List<WidgetProfileDB> lstWidgets = ctrlWidget.GetList().Result;

            // When no profiles exist, this adds one active profile named Default whose Data holds
            // three widget entries in row 0 at columns 0, 2 and 4, each two columns wide.
            if (lstWidgets.Count == 0) {
                var ctrlWidgetProfile = new WidgetController();
                WidgetProfileDB wgPr = new WidgetProfileDB();
                wgPr.Name = "Default";
                wgPr.Active = true;
                wgPr.Data = "[{\"ID\":\"9c04d09a-7095-4bf2-8db9-881889ae5ba4\",\"Type\":2,\"Player\":0,\"Row\":0,\"Column\":0,\"RowSpan\":1,\"ColumnSpan\":2},{\"ID\":\"71113981-7286-4797-b7bb-9e74838ac9f2\",\"Type\":3,\"Player\":0,\"Row\":0,\"Column\":2,\"RowSpan\":1,\"ColumnSpan\":2},{\"ID\":\"75726e4a-2099-4573-83e8-730a080dd45c\",\"Type\":1,\"Player\":0,\"Row\":0,\"Column\":4,\"RowSpan\":1,\"ColumnSpan\":2}]";
                var res = ctrlWidgetProfile.Insert(wgPr).Result;
            }

            MainPage = new AppShell();
        } catch (Exception ex) {
            // A startup error still produces a window, with the exception message shown as plain
            // text in place of the shell.
            System.Diagnostics.Debug.WriteLine(ex);
            MainPage = new ContentPage { Content = new Label { Text = ex.Message } };
            var st = new System.Diagnostics.StackTrace(ex, true);
            var frame = st.GetFrame(0);
            var line = frame.GetFileLineNumber();
        }
    }

    void LoadStyles() {
        if (IsASmallDevice()) {
            dictionary.MergedDictionaries.Add(SmallDevicesStyle.SharedInstance);
            dictionary.MergedDictionaries.Add(SmallDevicesButtonStyle.SharedInstance);
        } else {
            dictionary.MergedDictionaries.Add(GeneralDevicesStyle.SharedInstance);
            dictionary.MergedDictionaries.Add(GeneralDevicesButtonStyle.SharedInstance);
        }
    }
    /// <summary>
    /// This compares the raw main-display dimensions, so 720x1280 is small while 1080x1920 and
    /// 800x1280 are not.
    /// </summary>
    public static bool IsASmallDevice() {

        var mainDisplayInfo = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo;

        double width = mainDisplayInfo.Width;
        double height = mainDisplayInfo.Height;
        return width <= smallWightResolution && height <= smallHeightResolution;
    }

    protected override void OnStart() {
        MessagingCenter.Send<object>(this, "HideOsNavigationBar");
        Microsoft.Maui.ApplicationModel.VersionTracking.Track();
    }

    protected override void OnSleep() {
        // Sleep mutes playback by volume instead of stopping it, and OnResume restores the level.
        AudioService.SetVolume(0);
    }

    protected override void OnResume() {
        MessagingCenter.Send<object>(this, "HideOsNavigationBar");
        var ctrlConfig = new ConfigController();
        ConfigDB config = ctrlConfig.Get().Result;
        if (config.BackgroundMusic) {
            // The stored volume is in tenths, so a MusicVolume of 7 gives 0.7.
            AudioService.SetVolume(config.MusicVolume / 10f);
        }

        // In Bluetooth mode with no connection, this reconnects to the first stored circuit's GUID
        // on the main thread without awaiting; with no saved circuits nothing happens.
        if (!GlobalSettings.isAnalogic && !BluetoothManager.connected) {
            _ = MainThread.InvokeOnMainThreadAsync(async () => {
                var ctrlCircuit = new CircuitController();
                var circuits = await ctrlCircuit.GetList();
                if (circuits.Count > 0) {
                    await BluetoothManager.Start();
                    await BluetoothManager.Connect(new Guid(circuits[0].GUID));
                }
            });

        }
    }
}
