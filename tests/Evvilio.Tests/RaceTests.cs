/*
 * Drives the race screen end to end against the simulated track unit. RaceScreen is a class
 * fixture, so one page, view model and grid serve every fact of RaceTests. It seeds the settings,
 * two cars with their drivers and assignments, opens the link, and builds RaceManagerPage on the
 * main thread. Each fact picks a mode through ChangeMode or StartRace and feeds crossings through
 * Cross as the raw messages the unit sends. It then reads laps, times and positions off the view
 * model. UI work always goes through PhonePlatform.Run, while Wait polls state from the test
 * thread.
 */
using System.Globalization;
using Evvilio.Host;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views;
using Evvilio.Views.Widgets;
using Mopups.Services;
using Plugin.BLE.Simulation;

namespace Evvilio.Tests;

/// <summary>
/// The race screen as the app starts it, on the simulated control unit: two synced cars, each with
/// a driver assigned, the link up, the page built on the main thread.
/// </summary>
public sealed class RaceScreen : IAsyncLifetime
{
    /// <summary>
    /// Set inside the PhonePlatform.Run callback in InitializeAsync, so both stay null until the
    /// page has been built on the main thread.
    /// </summary>
    public RaceManagerPage Page;
    public RaceManagerViewModel Vm;

    public async Task InitializeAsync()
    {
        // Points the app's data at a fresh folder with this prefix before any controller opens the
        // database, so the rows seeded below are the only ones there.
        AppPages.Install("evvilio-race-");

        var config = new ConfigController();
        await config.SetDefaultConfig();
        var settings = await config.Get();
        settings.FirstTimeConfigured = true;
        // The two-second minimum lap is what the debounce fact relies on: a crossing one second
        // after the last one must be dropped, one five seconds after must count.
        settings.LapMinimalTime = 2;
        settings.FinalizeSelectionMode = 1;
        await config.Update(settings);

        var cars = new CarController();
        var drivers = new DriverController();
        // Each slot is used three ways: as the car's SyncID, as the driver's Dorsal (parsed to a
        // number, "01" gives 1), and as the car id the unit's messages carry.
        foreach (var (slot, name) in new[] { ("01", "ALONSO"), ("02", "SAINZ") })
        {
            var car = new CarDB { Nombre = "Car " + slot, Sync = "HW" + slot, SyncID = slot, SpeedLimit = 90, Brake = 50 };
            await cars.Insert(car);
            var driver = new DriverDB { Nombre = name, Alias = name.Substring(0, 3), Dorsal = int.Parse(slot) };
            await drivers.Insert(driver);
            // The assignment uses the IDs the inserts just gave the car and driver, so it has to
            // come after both.
            await cars.InsertAssigment(new CarAssignedDB { CarID = car.ID, DriverID = driver.ID });
        }

        await BluetoothManager.Start();
        await BluetoothManager.ButtonConnect(TrackUnit.Current.Id);
        // Connecting is asynchronous, so the page is built only once the link reports connected;
        // otherwise the restart would have no link to set the cars up over.
        Wait(() => BluetoothManager.connected, "the link");

        PhonePlatform.Run(() =>
        {
            Page = new RaceManagerPage();
            Vm = (RaceManagerViewModel)Page.BindingContext;
            return Task.CompletedTask;
        });
        // The grid loads after the page is built, so the fixture waits until both assigned drivers
        // are in it.
        Wait(() => Vm.race.Drivers.Count == 2, "the grid");
    }

    // A race left running is finished as the Finish button does: this screen still hears the later tests' mode
    // changes, and would ask each time whether to end it.
    public Task DisposeAsync()
    {
        if (Vm.raceStarted)
        {
            PhonePlatform.Run(() =>
            {
                Vm.FinishCommand.Execute(null);
                return Task.CompletedTask;
            });
            // Finishing a running race asks first; the OK answer is what actually ends it, and the
            // last wait confirms the flag dropped.
            Wait(() => AppPages.Dialog() != null, "the end-race question");
            SettingsTests.Answer("btnOK");
            Wait(() => !Vm.raceStarted, "the finish");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Polls on the calling thread every 50 ms until the condition holds, and throws a
    /// TimeoutException naming what was awaited once the deadline passes (20 seconds by default).
    /// The condition is read off the main thread, so it should only read state.
    /// </summary>
    public static void Wait(Func<bool> done, string what, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("waiting for " + what);
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Single throws if no driver, or more than one, carries that car id, so a wrong id fails
    /// loudly.
    /// </summary>
    public Drivers Driver(string car) => Vm.race.Drivers.Single(d => d.carid == car);

    /// <summary>Chooses the mode as the mode popup does, then starts as the Start button does, up to the green light.</summary>
    public void StartRace(RaceConfig config)
    {
        // ChangeMode also ends a race still running from an earlier fact, so StartRace can be
        // called at the top of any fact whatever state the shared screen is in.
        ChangeMode(config);
        var start = Page.FindByName<Button>("btnStart");
        // Waits until the screen has taken this very mode and is neither running nor showing a
        // final result.
        Wait(() => Vm.config == config && !Vm.final && !Vm.raceStarted, "the mode");
        // The restart reloads the grid a second later and sets the cars up over the link.
        Thread.Sleep(2000);
        // The start button is only pressed once both cars are back at zero laps and the button has
        // its command bound and enabled. Pressing it earlier would start on a stale grid or do
        // nothing.
        Wait(() => Vm.race.Drivers.Count == 2 && Vm.race.Drivers.All(d => d.Laps == 0) && start.IsEnabled && start.Command != null, "the start button");
        PhonePlatform.Run(() =>
        {
            start.Command.Execute(null);
            return Task.CompletedTask;
        });
        Wait(() => Vm.raceStarted, "the green light");
    }

    /// <summary>The mode chosen as the mode popup sends it; a race still running ends once the user says so.</summary>
    public void ChangeMode(RaceConfig config)
    {
        // Read before the message goes out, because only a race that was running when the mode
        // changed brings up the end-race question that has to be answered.
        bool running = Vm.raceStarted;
        PhonePlatform.Run(() =>
        {
            MessagingCenter.Send(config, "CHANGE_GAMEMODE");
            return Task.CompletedTask;
        });
        if (running)
        {
            Wait(() => AppPages.Dialog() != null, "the end-race question");
            SettingsTests.Answer("btnOK");
        }
    }

    /// <summary>
    /// A crossing as the unit sends it: the lap message with the cumulative time less its last
    /// digit, then that digit alone.
    /// </summary>
    public void Cross(string car, double seconds)
    {
        // The es-ES culture gives a comma decimal separator and exactly three decimals: 10.5
        // becomes "10,500". The unit's message is split at the last character, so "[01]&VUEL B
        // 10,50" goes first and "0\r\n" follows.
        string time = seconds.ToString("0.000", new CultureInfo("es-ES"));
        TrackUnit.Current.Send($"[{car}]&VUEL B {time[..^1]}");
        TrackUnit.Current.Send($"{time[^1]}\r\n");
        // Gives the app time to parse the two-part message and update the grid before the caller
        // asserts on it.
        Thread.Sleep(300);
    }
}

/// <summary>
/// Sharing the "App data" collection with SettingsTests keeps xUnit from running the two classes in
/// parallel. Both install data folders and use the same popup stack and messaging.
/// </summary>
[Collection("App data")]
public class RaceTests : IClassFixture<RaceScreen>
{
    private readonly RaceScreen screen;

    public RaceTests(RaceScreen screen) => this.screen = screen;

    private static RaceConfig LapRace(int laps) => new() { RaceMode = Race.RaceMode.Laps, Laps = laps };

    [Fact]
    public async Task LapRace_CountsLapsTimesAndPositions_EndsOnWinner_StoresResult()
    {
        // Counted before the race so the stored-results check below holds whatever earlier facts
        // saved.
        int stored = (await new RaceResultsController().GetList()).Count;
        screen.StartRace(LapRace(2));

        // Each car's first crossing only sets its reference; laps run from there. With the
        // crossings below, car 02 laps in 15.5 - 10.5 = 5.0 and car 01 in 16.0 - 10.0 = 6.0, so 02
        // leads with a best of 5.0.
        screen.Cross("01", 10.0);
        screen.Cross("02", 10.5);
        screen.Cross("02", 15.5);
        screen.Cross("01", 16.0);
        Assert.Equal(1, screen.Driver("02").Index);
        Assert.Equal(5.0, screen.Driver("02").BestLap, 3);
        // Car 01's second lap, 20.5 - 16.0 = 4.5, completes the two laps first. That makes it the
        // winner, its 4.5 the race's fastest lap, and the race final.
        screen.Cross("01", 20.5);

        var winner = screen.Driver("01");
        var second = screen.Driver("02");
        Assert.Equal(2, winner.Laps);
        Assert.Equal(4.5, winner.LastLapShow, 3);
        Assert.Equal(4.5, winner.BestLap, 3);
        Assert.Equal(1, winner.Index);
        Assert.Equal(2, second.Index);
        Assert.True(winner.Winner);
        Assert.Equal(4.5, screen.Vm.race.FastestLap, 3);
        Assert.True(screen.Vm.final);

        RaceScreen.Wait(() => screen.Vm.statistics != null, "the statistics");
        Assert.Equal("ALONSO", screen.Vm.statistics.Winner);
        Assert.Equal(new[] { "ALONSO", "SAINZ" }, screen.Vm.statistics.Drivers.Select(d => d.Name));
        // Exactly one result row is stored for the finished race.
        Assert.Equal(stored + 1, (await new RaceResultsController().GetList()).Count);

        // The results page is built on the main thread from the same statistics object the race
        // produced.
        var results = PhonePlatform.Run(() => Task.FromResult(new RaceResultsPage(screen.Vm.statistics, true)));
        Assert.Equal("ALONSO", results.FindByName<Label>("lblWinner").Text);
    }

    [Fact]
    public void Debounce_DropsCrossingSoonerThanLapMinimalTime()
    {
        screen.StartRace(LapRace(5));

        screen.Cross("01", 10.0);
        // One second after the last crossing is below the two-second minimum, so it is ignored.
        // The lap at 15.0 is then timed from 10.0, giving one lap of 5.0 rather than two.
        screen.Cross("01", 11.0);
        screen.Cross("01", 15.0);

        Assert.Equal(1, screen.Driver("01").Laps);
        Assert.Equal(5.0, screen.Driver("01").LastLapShow, 3);
    }

    [Fact]
    public void TimedRace_EndsAtZero_WinnerIsFirstPlaced()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Time, Minutes = 1 });

        // Car 01 only sets its reference, while car 02 completes a lap of 4.5. A timed race
        // doesn't end on laps, so it is still running afterwards.
        screen.Cross("01", 10.0);
        screen.Cross("02", 10.5);
        screen.Cross("02", 15.0);
        Assert.False(screen.Vm.final);

        // Puts the race clock one second before raceTime rather than waiting the minute out; the
        // test then waits for the race to be final and stopped.
        PhonePlatform.Run(() =>
        {
            screen.Vm.race.RaceTimer = screen.Vm.raceTime.AddSeconds(-1);
            return Task.CompletedTask;
        });
        RaceScreen.Wait(() => screen.Vm.final && !screen.Vm.raceStarted, "the end of time");

        // Car 02 is the only one with a completed lap, so it is placed first and wins.
        Assert.True(screen.Driver("02").Winner);
        Assert.False(screen.Driver("01").Winner);
    }

    [Fact]
    public void Qualifying_DriverWithoutATimedLapRanksLast()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Classification, Minutes = 1 });
        // Only car 02 gets a timed lap, 15.4 - 10.5 = 4.9. Car 01's lone crossing is just a
        // reference, so it ranks second behind it.
        screen.Cross("01", 10.0);
        screen.Cross("02", 10.5);
        screen.Cross("02", 15.4);
        Assert.Equal(new[] { 2, 1 }, new[] { screen.Driver("01").Index, screen.Driver("02").Index });
    }

    // A restart while the race runs asks first: Cancel keeps the race and its laps, OK clears them.
    [Fact]
    public void Restart_WhileRunning_AsksFirst_ThenClearsTheGridsLaps()
    {
        screen.StartRace(LapRace(5));
        screen.Cross("01", 10.0);
        screen.Cross("01", 15.0);
        Assert.Equal(1, screen.Driver("01").Laps);

        void Restart() => PhonePlatform.Run(() =>
        {
            screen.Vm.RestartCommand.Execute(null);
            return Task.CompletedTask;
        });
        Restart();
        Click(Popup<CustomDialogPage>(), "btnCancel");
        // Lets the cancelled restart settle before checking that nothing was cleared and that a
        // further crossing still counts as a second lap.
        PhonePlatform.Settle(TimeSpan.FromSeconds(2));
        Assert.True(screen.Vm.raceStarted);
        Assert.Equal(1, screen.Driver("01").Laps);
        screen.Cross("01", 20.0);
        Assert.Equal(2, screen.Driver("01").Laps);

        // This time OK is answered, so the restart stops the race and the wait holds until car 01
        // is back at zero laps.
        Restart();
        Click(Popup<CustomDialogPage>(), "btnOK");
        RaceScreen.Wait(() => !screen.Vm.raceStarted && screen.Driver("01").Laps == 0, "the restart");

        // Lap times are cleared along with the lap counts, for every driver on the grid.
        Assert.All(screen.Vm.race.Drivers, d => Assert.Equal(0, d.BestLap));
        Assert.All(screen.Vm.race.Drivers, d => Assert.Equal(0, d.LastLap));
    }

    [Fact]
    public async Task Disconnect_PausesRace_ReconnectResumes()
    {
        screen.StartRace(LapRace(5));
        screen.Cross("01", 10.0);
        screen.Cross("01", 15.0);

        // Dropping the link must pause the race: Connected goes false, the message shows and the
        // last lap is cleared.
        await BluetoothManager.Disconnect();
        RaceScreen.Wait(() => !screen.Vm.race.Connected, "the pause");
        Assert.True(screen.Vm.race.MessageVisible);
        Assert.Equal(0, screen.Driver("01").LastLap);

        await BluetoothManager.ButtonConnect(TrackUnit.Current.Id);
        RaceScreen.Wait(() => screen.Vm.race.Connected, "the link back");
        Assert.False(screen.Vm.race.MessageVisible);

        // The first crossing after the outage only sets the reference again.
        screen.Cross("01", 40.0);
        screen.Cross("01", 45.0);
        // One lap before the outage plus one after gives two. The 5.0 comes from 45.0 - 40.0, not
        // from the gap back to 15.0, because 40.0 only reset the reference.
        Assert.Equal(2, screen.Driver("01").Laps);
        Assert.Equal(5.0, screen.Driver("01").LastLapShow, 3);
    }
    /// <summary>
    /// Clicks through IButtonController as a tap does. If the named element is not itself a Button,
    /// the first Button among its visual descendants is clicked; First throws if there is none.
    /// </summary>
    private static void Click(Element view, string name) => PhonePlatform.Run(() =>
    {
        var found = view.FindByName<View>(name);
        var button = found as Button ?? ((IVisualTreeElement)found).GetVisualTreeDescendants().OfType<Button>().First();
        ((IButtonController)button).SendClicked();
        return Task.CompletedTask;
    });

    private static T Popup<T>() where T : Mopups.Pages.PopupPage
    {
        // Waits until the top of the popup stack is of type T, then returns that popup; popups
        // lower in the stack don't count.
        RaceScreen.Wait(() => MopupService.Instance.PopupStack.LastOrDefault() is T, typeof(T).Name);
        return (T)MopupService.Instance.PopupStack.Last();
    }

    /// <summary>The widgets button, then a button of the profile editor (on the chosen profile).</summary>
    private WidgetEditPage Widgets(string button, int profile = -1)
    {
        PhonePlatform.Run(() =>
        {
            screen.Vm.WidgetsCommand.Execute(null);
            return Task.CompletedTask;
        });
        var editor = Popup<WidgetEditPage>();
        // The default of -1 leaves the profile picker as it is; any other value selects that
        // profile before the button is clicked.
        if (profile >= 0)
            PhonePlatform.Run(() =>
            {
                editor.FindByName<Picker>("pickerProfile").SelectedIndex = profile;
                return Task.CompletedTask;
            });
        Click(editor, button);
        return editor;
    }

    [Fact]
    public async Task Widgets_NewProfile_AddedWidgetShowsTheBestLap_DeletedProfileGone()
    {
        var stored = new WidgetController();
        // An active profile named Default is stored first, so the new profile lands at picker
        // index 1, which is used below.
        await stored.Insert(new WidgetProfileDB { Name = "Default", Active = true });
        screen.ChangeMode(LapRace(5));
        // ChangeMode ends any race left running by an earlier fact and restarts the screen; the
        // editor is only opened once no race is running.
        RaceScreen.Wait(() => !screen.Vm.raceStarted, "the restart");

        Widgets("btnNuevo");
        var add = Popup<WidgetAddPage>();
        PhonePlatform.Run(() =>
        {
            add.FindByName<Entry>("txtName").Text = "Mine";
            return Task.CompletedTask;
        });
        Click(add, "btnOk");
        var master = screen.Page.FindByName<WidgetMaster>("widgetMaster");
        RaceScreen.Wait(() => master.GetProfiles().Any(p => p.Name == "Mine"), "the new profile");
        // Selects the new profile at index 1 and activates it, then waits until the stored row is
        // active.
        Widgets("btnActivar", 1);
        RaceScreen.Wait(() => stored.GetList().Result.Any(p => p.Active && p.Name == "Mine"), "the profile activated");

        Widgets("btnEdit");
        var grid = master.FindByName<Grid>("GridWidgets");
        // Edit mode fills the empty cells of the widget grid with pickers, so the wait holds until
        // at least one is shown.
        RaceScreen.Wait(() => grid.GetVisualTreeDescendants().OfType<Picker>().Any(), "the empty cells");
        PhonePlatform.Run(() =>
        {
            grid.GetVisualTreeDescendants().OfType<Picker>().First().SelectedIndex = 5;
            return Task.CompletedTask;
        });
        // Picking entry 5 in the first cell stores a widget of Type 5 in the profile's data; the
        // wait reads the stored row until its JSON has it.
        RaceScreen.Wait(() => stored.GetList().Result.Single(p => p.Name == "Mine").Data?.Contains("\"Type\":5") == true, "the widget stored");
        Widgets("btnEditClose");

        screen.StartRace(LapRace(5));
        // The reference at 10.5 and the crossing at 15.2 give a best lap of 4.7, which the widget
        // shows as "00:04.700".
        screen.Cross("01", 10.5);
        screen.Cross("01", 15.2);
        RaceScreen.Wait(() => grid.GetVisualTreeDescendants().OfType<BestLapWidget>().SingleOrDefault()?.FindByName<Label>("lblValue").Text == "00:04.700", "the best lap shown");

        screen.ChangeMode(LapRace(5));
        RaceScreen.Wait(() => !screen.Vm.raceStarted, "the restart");
        // Deletes the profile at index 1 and confirms. Only the Default profile must then remain,
        // and still active.
        Widgets("btnDelete", 1);
        Click(Popup<CustomDialogPage>(), "btnOK");
        RaceScreen.Wait(() => stored.GetList().Result.Select(p => (p.Name, p.Active)).SequenceEqual(new[] { ("Default", true) }), "the profile deleted");
    }
}

