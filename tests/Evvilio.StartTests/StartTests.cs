/*
 * Runs MauiProgram's whole app on the host's phone platform and checks what a start stores and
 * shows: default settings with one widget profile, the chosen language applied on the next start,
 * the flyout items that need the track unit, the exit, and the first-run tour. Configured, Connect
 * and Disconnect set the stored settings and the process-wide BluetoothManager link that a test
 * needs, and Start then builds a fresh app and lets it settle. Every read or tap of the UI goes
 * through OnMain, so it runs on the platform's main thread. WaitFor polls such reads until the app
 * catches up.
 */
using System.Globalization;
using Evvilio.Clases;
using Evvilio.Clases.Yeelight;
using Evvilio.Helper;
using Evvilio.Host;
using Evvilio.Models.Database;
using Evvilio.Resources;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.QuickTourSteps;
using Mopups.Services;
using Plugin.BLE.Simulation;

namespace Evvilio.StartTests;

// The start as a phone makes it: MauiProgram's app in the host's platform, its shell, the flyout, the exit
// and the first-run tour on the simulated track unit (BluetoothManager is one link for the whole process,
// so these run in a test project of their own).
[Collection("App data")]
public class StartTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, named with a Guid in "N" format (32 hex digits,
    /// no dashes), so no test sees another's database.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "evvilio-start-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts on a platform installed over
    /// its own empty folder.
    /// </summary>
    public StartTests() => PhonePlatform.Install(folder);

    public void Dispose()
    {
        // Pops the popups a test leaves behind (dialogs, tour steps) on the main thread, so the
        // next test's popup checks start from an empty stack.
        PhonePlatform.Run(() => MopupService.Instance.PopAllAsync());
        // If the delete fails with IOException, the folder stays in the temp path and the test
        // does not fail.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public void FirstStart_WritesDefaultSettingsAndOneWidgetProfile_AndShowsTheTourOverTheRaceScreen()
    {
        // First start on the empty folder.
        Start();
        Assert.IsType<RaceManagerPage>(OnMain(() => PhonePlatform.CurrentPage));
        // LastOrDefault takes the popup on top, which is the tour's first step shown over the race
        // page.
        Assert.IsType<RaceQuickTourStep1PopUp>(OnMain(() => PhonePlatform.Popups.LastOrDefault()));
        var config = new ConfigController().Get().Result;
        Assert.NotEqual(0, config.ID);
        Assert.True(config.FirstTimeConfiguredVersionControl);
        // The tour has not been finished yet, so FirstTimeConfigured is still false.
        Assert.False(config.FirstTimeConfigured);
        Assert.Equal(7, config.MusicVolume);

        // A second start on the same folder. Assert.Single below shows that it does not add a
        // second widget profile.
        Start();
        var profile = Assert.Single(new WidgetController().GetList().Result);
        Assert.Equal("Default", profile.Name);
        Assert.True(profile.Active);
        // The profile's Data is a JSON array, and the test expects three entries in it.
        Assert.Equal(3, Newtonsoft.Json.Linq.JArray.Parse(profile.Data).Count);
    }

    [Fact]
    public void TheLanguageChosen_IsAppliedOnTheNextStart()
    {
        // A start changes these culture values for the whole process. They are read on the main
        // thread here, and the finally block puts them back, so later tests do not run in Spanish.
        var before = OnMain(() => (AppResources.Culture, CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, GlobalSettings.Language));
        try
        {
            Start();
            var config = new ConfigController().Get().Result;
            Assert.Equal("en", config.Language);
            config.Language = "es";
            // Marking the tour as done keeps it from covering the shell on the next start.
            config.FirstTimeConfigured = true;
            new ConfigController().Update(config).Wait();

            var shell = Start();
            // The stored "es" comes back from the start as the full "es-ES".
            Assert.Equal("es-ES", GlobalSettings.Language);
            string exit = AppResources.ResourceManager.GetString("AppShell_Exit", new CultureInfo("es"));
            // If the Spanish text matched the invariant one, the Contains check below would pass
            // even with an untranslated flyout.
            Assert.NotEqual(AppResources.ResourceManager.GetString("AppShell_Exit", CultureInfo.InvariantCulture), exit);
            Assert.Contains(exit, OnMain(() => Screen.Visible(shell).Select(e => Screen.Value(e.Element)).ToList()));
        }
        finally
        {
            // OnMain needs a result, hence the dummy 0.
            OnMain(() =>
            {
                (AppResources.Culture, CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, GlobalSettings.Language) = before;
                return 0;
            });
        }
    }

    [Fact]
    public void TheFlyoutsGuardedItems_RefuseWithoutATrack_AndOpenTheirPageWithOne()
    {
        // Settings as after the tour, so no tour popup stands in front of the flyout.
        Configured();
        Disconnect();
        var shell = Start();

        TapMenu(shell, "MainPage_Cars");
        // The refusal is a CustomDialogPage on top of the popup stack, and its lblMessage holds
        // the translated no-connection text.
        Assert.Equal(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorDescription"), OnMain(() =>
            ((CustomDialogPage)PhonePlatform.Popups.Last()).FindByName<Label>("lblMessage").Text));
        // Only the root page is on the stack: the refusal pushed nothing.
        Assert.Single(OnMain(() => shell.Navigation.NavigationStack));

        // Connect returns at once if the link is already up.
        Connect();
        TapMenu(shell, "MainPage_Cars");
        Assert.IsType<CarsPage>(OnMain(() => shell.Navigation.NavigationStack.Last()));
        // After the item opens its page, the flyout is closed.
        Assert.False(OnMain(() => shell.FlyoutIsPresented));
    }

    [Fact]
    public void Exit_ResetsEachLinkedCar_SignalsTheLights_AndCloses()
    {
        Configured();
        Connect();
        var shell = Start();
        // A car linked on the unit ("&EMPA <slot>,<car>-<controller>"): the shell reads the slots from the unit's PARE answer.
        string linked = null;
        // With ??= the first message starting "&EMPA 0" is kept. Until one arrives, linked stays
        // null.
        EventHandler<string> empa = (s, msg) => linked ??= msg.StartsWith("&EMPA 0") ? msg : null;
        BluetoothManager.OnBLMessage += empa;
        // EMPA with "SI" is sent to the unit, then PARE. The test expects the unit's answers to
        // leave one linked slot in syncTable.
        BluetoothManager.Write("01", "EMPA", "SI").Wait();
        BluetoothManager.Write("01", "PARE").Wait();
        // A slot whose CarID starts with "0XFF" is free. The test waits up to 10 s for any other
        // slot to appear.
        Assert.True(WaitFor(() => BluetoothManager.syncTable.Any(s => !s.CarID.StartsWith("0XFF")), 10));
        BluetoothManager.OnBLMessage -= empa;
        var pair = OnMain(() => BluetoothManager.syncTable.Single(s => !s.CarID.StartsWith("0XFF")));
        string slot = pair.SyncID;
        // linked[6..] drops "&EMPA " (six characters). For example, "&EMPA 01,0X01-0X02\r\n"
        // becomes "010X01-0X02" once the comma and CRLF are removed, which matches slot "01" + car
        // "0X01" + "-" + controller "0X02".
        Assert.Equal(linked[6..].Replace(",", "").Replace("\r\n", ""), $"{slot}{pair.CarID}-{pair.ControllerID}");

        var sent = new List<string>();
        // Messages come in on another thread, so the list is locked both when written and when
        // read.
        EventHandler<string> heard = (s, msg) => { lock (sent) sent.Add(msg); };
        bool lightsClosed = false;
        // With |=, any OnApplicationClose event sets the flag, and later events cannot clear it.
        Action<string, YeelightEventsEnum> lights = (l, moment) => lightsClosed |= moment == YeelightEventsEnum.OnApplicationClose;
        BluetoothManager.OnBLMessage += heard;
        YeelightEvents.OnLightEvent += lights;
        try
        {
            TapMenu(shell, "AppShell_Exit");
            // "OK" confirms the exit dialog that the flyout item opens.
            Tap("OK");
            Assert.True(SpinWait.SpinUntil(() => PhonePlatform.Closed, 30000));
        }
        finally
        {
            // Both events are static and outlive the test, so the handlers are removed even when
            // the exit fails.
            BluetoothManager.OnBLMessage -= heard;
            YeelightEvents.OnLightEvent -= lights;
        }
        string[] reset = ["LIBRE", "GASO", "REDU", "FRENO", "MOTO", "SILU", "AUTO"];
        lock (sent)
            Assert.Equal(reset.Select(c => $"&OK,[{c},{slot}]\r\n"), sent.Where(m => m.EndsWith($",{slot}]\r\n")));
        Assert.True(lightsClosed);
    }

    [Fact]
    public void TheFirstRunTour_OnTheUnit_StoresTheCircuitCarControllerAndDriver_AndIsNotShownAgain()
    {
        // The tour starts without a link, so its own steps have to reach the unit.
        Disconnect();
        Start();
        Tap("buttonPermissions");
        Next<RaceQuickTourStep1PopUp>();
        Next<RaceQuickTourStep2PopUp>();
        Next<RaceQuickTourStep3PopUp>();
        // After step 3, the next popup expected is step 6, the driver-name step, and step 4 comes
        // after it.
        Assert.True(WaitFor(() => PhonePlatform.Popups.LastOrDefault() is RaceQuickTourStep6PopUp, 5));
        // The name is typed as "Lucas". It is expected back as "LUCAS" in the stored driver.
        OnMain(() => ((Entry)Screen.Find("txtName")).Text = "Lucas");
        Tap("btnOK");
        Next<RaceQuickTourStep6PopUp>();
        Assert.True(WaitFor(() => PhonePlatform.Popups.LastOrDefault() is RaceQuickTourStep4PopUp { FinalizeVisible: true }, 5));
        Tap(ResourceManagerHelper.GetTranslation("QuickTourPage_01"));

        Assert.True(WaitFor(() => PhonePlatform.Popups.Count == 0, 5));
        // The stored circuit's GUID is the simulated unit's Id.
        Assert.Equal(TrackUnit.Current.Id.ToString(), Assert.Single(new CircuitController().GetList().Result).GUID);
        var car = Assert.Single(new CarController().GetList().Result);
        Assert.Equal("01", car.SyncID);
        Assert.Equal(car.ControllerID, Assert.Single(new MandoController().GetList().Result).GUID);
        var driver = Assert.Single(new DriverController().GetList().Result);
        Assert.Equal("LUCAS", driver.Nombre);
        var assigned = Assert.Single(new CarController().GetAssignedSyncList().Result);
        // The one assignment row ties the stored car to the stored driver.
        Assert.Equal((car.ID, driver.ID), (assigned.CarID, assigned.DriverID));
        Assert.True(new ConfigController().Get().Result.FirstTimeConfigured);

        // A start after the finished tour shows no popups at all.
        Start();
        Assert.Empty(OnMain(() => PhonePlatform.Popups.ToList()));
    }

    static Shell Start()
    {
        // The started app's Page is the shell. Settle gives start-up work, such as the tour popup
        // and the stored settings, up to 5 s to finish.
        var shell = (Shell)PhonePlatform.Start(MauiProgram.CreateMauiApp()).Page;
        PhonePlatform.Settle(TimeSpan.FromSeconds(5));
        return shell;
    }

    // The settings that the first-run tour leaves, so that a start shows no tour.
    static void Configured()
    {
        var ctrl = new ConfigController();
        // SetDefaultConfig comes first so that Get returns a row for Update to change.
        ctrl.SetDefaultConfig().Wait();
        var config = ctrl.Get().Result;
        config.FirstTimeConfigured = true;
        ctrl.Update(config).Wait();
    }

    static void Disconnect()
    {
        // The manager is started before Disconnect, so this works whether or not an earlier test
        // has already used it.
        BluetoothManager.Start().Wait();
        BluetoothManager.Disconnect().Wait();
        Assert.True(SpinWait.SpinUntil(() => !BluetoothManager.connected, 5000));
    }

    // Connects and waits until the unit has answered the start sequence (the shells' "preparing" dialogs closed).
    static void Connect()
    {
        if (BluetoothManager.connected)
            return;
        var ready = new TaskCompletionSource();
        // TrySetResult does not throw if OnConnectionReady fires more than once.
        EventHandler<bool> onReady = (s, v) => ready.TrySetResult();
        BluetoothManager.OnConnectionReady += onReady;
        BluetoothManager.Start().Wait();
        // autoconnect is set before Connect, the same way the TrackLink fixture does it.
        BluetoothManager.autoconnect = true;
        BluetoothManager.Connect().Wait();
        Assert.True(ready.Task.Wait(TimeSpan.FromSeconds(30)));
        // The static event keeps its handlers, so this one is removed once the link is ready.
        BluetoothManager.OnConnectionReady -= onReady;
        PhonePlatform.Settle(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Wraps a synchronous job in a finished Task so that PhonePlatform.Run executes it on the main
    /// thread and returns its value.
    /// </summary>
    static T OnMain<T>(Func<T> job) => PhonePlatform.Run(() => Task.FromResult(job()));

    static bool WaitFor(Func<bool> condition, int seconds) =>
        SpinWait.SpinUntil(() => { Thread.Sleep(100); return OnMain(condition); }, TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// Finds an element by name or by shown text and asserts that the tap succeeded.
    /// </summary>
    static void Tap(string nameOrText) => Assert.True(OnMain(() => Screen.Tap(Screen.Find(nameOrText))));

    // Opens the shell's flyout and taps the item showing the text of this resource.
    static void TapMenu(Shell shell, string key) => Assert.True(OnMain(() =>
    {
        // The flyout is opened first, so its items are among the visible elements.
        shell.FlyoutIsPresented = true;
        string text = ResourceManagerHelper.GetTranslation(key);
        // First throws if no visible element shows the translated text.
        return Screen.Tap(Screen.Visible(shell).Select(e => e.Element).First(e => Screen.Value(e) == text));
    }));

    // Waits for the tour step to offer Next (the unit answering), then taps it.
    static void Next<TStep>() where TStep : BaseQuickTourPage
    {
        // Waits up to 60 s, because Next only shows once the unit has answered.
        Assert.True(WaitFor(() => PhonePlatform.Popups.LastOrDefault() is TStep { NextVisible: true }, 60));
        // QuickTourPage_02 is the text on the Next button, so the button is found by its
        // translation.
        Tap(ResourceManagerHelper.GetTranslation("QuickTourPage_02"));
    }
}
