/*
 * Plays race modes and race control on the shared race screen. Cross feeds a lap crossing for a
 * car at a time in seconds, and TrackUnit.Current.Send injects raw lines as the unit sends them.
 * Run and Popup let tests work the penalty and safety car popups on the platform thread. Acked
 * listens on BluetoothManager.OnBLMessage for the unit's acknowledgement of a command, and Choose
 * gets a mode's config through the mode popup. Each test starts its own race and then checks
 * driver state, the race's end and the events it recorded.
 */
using System.Globalization;
using Evvilio.Host;
using Evvilio.Models;
using Evvilio.Views;
using Mopups.Services;
using Plugin.BLE.Simulation;

namespace Evvilio.Tests;

// The race modes and race control on the race screen, on the simulated unit.
[Collection("App data")]
public class RaceModesTests : IClassFixture<RaceScreen>
{
    private readonly RaceScreen screen;

    public RaceModesTests(RaceScreen screen) => this.screen = screen;

    /// <summary>
    /// Wraps a synchronous action so it fits the Task-returning PhonePlatform.Run.
    /// </summary>
    private void Run(Action job) => PhonePlatform.Run(() =>
    {
        job();
        return Task.CompletedTask;
    });

    /// <summary>
    /// T is constrained to PopupPage, so the top of the stack can be cast straight to it.
    /// </summary>
    private T Popup<T>() where T : Mopups.Pages.PopupPage
    {
        RaceScreen.Wait(() => MopupService.Instance.PopupStack.LastOrDefault() is T, typeof(T).Name);
        return (T)MopupService.Instance.PopupStack.Last();
    }

    [Fact]
    public void FormulaE_PowerCappedAt75_PitLaneCrossingGivesBoost()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.FormulaE, Minutes = 3 });
        var car = screen.Driver("01");
        // Formula E starts with power capped at 75.
        Assert.Equal(75, car.GeneralStatus.Power);

        screen.Cross("01", 10.0);
        // Two raw lines for car 01 follow its first crossing. The test expects them to trigger the
        // boost without counting a lap.
        TrackUnit.Current.Send("[01]&VUEL I 12,00");
        TrackUnit.Current.Send("0\r\n");
        // Power rises to 100, the boost is counted once and Laps stays 0.
        RaceScreen.Wait(() => car.GeneralStatus.Power == 100, "the boost");
        Assert.True(car.IsBoostActive);
        Assert.Equal(1, car.NumberOfTimesBoostActivated);
        Assert.Equal(0, car.Laps);
    }

    [Fact]
    public void Ice_FullPowerLeastBrake_WinnerFirstToLaps()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Ice, Laps = 1 });
        // Ice sets every driver to power 100 and brake 1.
        Assert.All(screen.Vm.race.Drivers, d => Assert.Equal((100, 1), (d.GeneralStatus.Power, d.GeneralStatus.Brake)));

        // A car's first crossing only starts its timing. Car 01's second crossing completes lap 1
        // of 1 and wins, while 02 never finishes a lap.
        screen.Cross("02", 10.0);
        screen.Cross("01", 10.5);
        screen.Cross("01", 15.0);
        RaceScreen.Wait(() => screen.Vm.final, "the finish");
        Assert.True(screen.Driver("01").Winner);
        Assert.False(screen.Driver("02").Winner);
    }

    [Fact]
    public void Penalties_DriveThroughLapAndDisqualification()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Laps, Laps = 10 });
        // Two crossings give car 01 one lap, so the lap penalty below can take it to 0.
        screen.Cross("01", 10.0);
        screen.Cross("01", 15.0);

        void Give(string car, Func<PenaltyPage, RadioButton> choice)
        {
            Run(() => screen.Vm.PenaltyCommand.Execute(null));
            var page = Popup<PenaltyPage>();
            Run(() =>
            {
                var picker = page.FindByName<Picker>("pickerDriver");
                // The driver picker's index is assumed to follow the order of race.Drivers.
                picker.SelectedIndex = screen.Vm.race.Drivers.IndexOf(screen.Driver(car));
                choice(page).IsChecked = true;
                ((IButtonController)page.FindByName<Button>("btnOk")).SendClicked();
            });
            // The penalty counts as applied once its popup has left the stack.
            RaceScreen.Wait(() => !MopupService.Instance.PopupStack.Contains(page), "the penalty");
        }

        Give("02", p => p.FindByName<RadioButton>("radioDriveThrough"));
        // A drive-through sets PitBoxSpeedPenalty but does not disqualify the car.
        RaceScreen.Wait(() => screen.Driver("02").PitBoxSpeedPenalty, "the drive-through");
        Assert.False(screen.Driver("02").Descalificado);

        Give("01", p => p.FindByName<RadioButton>("radioLap"));
        RaceScreen.Wait(() => screen.Driver("01").Laps == 0, "the lap taken");

        Give("01", p => p.FindByName<RadioButton>("radioDQF"));
        RaceScreen.Wait(() => screen.Driver("01").Descalificado, "the disqualification");
    }

    [Fact]
    public void VirtualSafetyCar_SlowsTheCars_EndReleasesThem()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Laps, Laps = 10, SafetyCar = true });

        Run(() => screen.Vm.SafetyCarCommand.Execute(null));
        var popup = Popup<SafetyCarRacePage>();
        Run(() => popup.FindByName<ImageButton>("btnVirtualSafetycar").Command.Execute(null));
        RaceScreen.Wait(() => screen.Vm.race.SafetyCarDeployed, "the VSC");
        // Every car must be stopped while the virtual safety car is out. "MOTO 5" only labels the
        // wait.
        RaceScreen.Wait(() => screen.Vm.race.Drivers.All(d => d.GeneralStatus.Stopped), "MOTO 5");

        // Running the command again ends the virtual safety car: the cars move and
        // SafetyCarDeployed clears.
        Run(() => screen.Vm.VirtualSafetyCarCommand.Execute(null));
        RaceScreen.Wait(() => screen.Vm.race.Drivers.All(d => !d.GeneralStatus.Stopped) && !screen.Vm.race.SafetyCarDeployed, "the release");
    }

    /// <summary>Runs the job and waits until the unit has acknowledged the command ("&OK,[CMD,car]").</summary>
    private static void Acked(string command, string car, Action job)
    {
        // The handler may fire on another thread, hence the concurrent queue. It is removed in
        // finally so later tests stop collecting messages.
        var acks = new System.Collections.Concurrent.ConcurrentQueue<string>();
        EventHandler<string> seen = (s, msg) => acks.Enqueue(msg);
        Evvilio.Services.BluetoothManager.OnBLMessage += seen;
        try
        {
            job();
            // The match must be exact, including CRLF: command GASO for car 01 must arrive as
            // "&OK,[GASO,01]\r\n".
            RaceScreen.Wait(() => acks.Contains($"&OK,[{command},{car}]\r\n"), command + " " + car);
        }
        finally
        {
            Evvilio.Services.BluetoothManager.OnBLMessage -= seen;
        }
    }

    [Fact]
    public void CarOutOfFuel_GetsGaso1()
    {
        // Subscribing before the race starts means an acknowledgement sent during the job cannot
        // be missed.
        Acked("GASO", "01", () =>
        {
            screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Laps, Laps = 10, Gasoil = true });
            screen.Cross("01", 10.0);
            // Fuel is set almost to zero just before the next crossing, so that lap runs the tank
            // dry.
            screen.Driver("01").GasoilQuantity = 0.001M;
            screen.Cross("01", 15.0);
        });
        Assert.True(screen.Driver("01").GasEmpty);
    }

    [Fact]
    public void PitStop_RefuelsAndChangesTyres()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Laps, Laps = 10, Gasoil = true, Tyres = true });
        var car = screen.Driver("01");
        screen.Cross("01", 10.0);
        screen.Cross("01", 15.0);
        // After one lap the fuel is below 1, so a refill can be seen.
        Assert.True(car.GasoilQuantity < 1);

        // The test expects these raw lines to act as a pit stop: fuel back to 1, tyres changed,
        // Box set and Stops at 1.
        TrackUnit.Current.Send("[01]&VUEL I 17,00");
        TrackUnit.Current.Send("0\r\n");
        RaceScreen.Wait(() => car.Box && car.GasoilQuantity == 1 && car.TyreChanged, "the refuel and the tyre change");
        Assert.Equal(1, car.TyreQuantity);
        Assert.Equal(1, car.Stops);
    }

    [Fact]
    public void Simulation_CarFarAboveTheReferenceSpeed_WearsItsTyres()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Laps, Laps = 10, Tyres = true });
        var car = screen.Driver("01");
        // The setting lives on the shared view model, so it is turned off again in finally.
        screen.Vm.appGlobalSettings.Simulation = true;
        try
        {
            screen.Cross("01", 10.0);
            // The speed is set 10 above the reference plus TyreLaps, a margin at which the next
            // lap is expected to wear the tyres.
            car.Speed = screen.Vm.appGlobalSettings.SimulationSpeedReference + car.TyreLaps + 10;
            screen.Cross("01", 15.0);
            Assert.True(car.TyreQuantity < 1);
        }
        finally
        {
            screen.Vm.appGlobalSettings.Simulation = false;
        }
    }

    [Fact]
    public void RaceRow_ShowsFuelWhereTheRaceHasItOn_NotTyres()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Laps, Laps = 10, Gasoil = true, Tyres = false });
        var car = screen.Driver("01");
        screen.Cross("01", 10.0);
        screen.Cross("01", 15.0);
        List<string> shown = null;
        Run(() =>
        {
            // Reads the visible labels of this car's row in the race list.
            var rows = (Layout)screen.Page.FindByName<Syncfusion.Maui.ListView.SfListView>("ItemsListView").Content;
            var row = rows.Children.OfType<Grid>().Single(r => r.BindingContext == car);
            shown = row.Children.OfType<Label>().Where(l => l.IsVisible).Select(l => l.Text).ToList();
        });
        Assert.True(car.GasoilShow < 100);
        // Fuel is shown as a whole percentage, and no tyre percentage appears because tyres are
        // off.
        Assert.Equal([$"{car.GasoilShow:0}%"], shown.Where(t => t != null && t.EndsWith('%')));
    }

    [Fact]
    public void LapAttack_LastCarStoppedOnLeadersTenthLap_EndsWithTwoLeft()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.LapAttack });
        // Lap Attack with no laps given uses 10.
        Assert.Equal(10, screen.Vm.config.Laps);
        screen.Cross("02", 9.0);
        screen.Cross("02", 13.0);
        Acked("STOP", "02", () =>
        {
            // Eleven crossings (10 s to 40 s) give car 01 ten laps. On that tenth lap the last
            // car, 02, is stopped and the unit acknowledges STOP.
            for (int lap = 0; lap <= 10; lap++)
                screen.Cross("01", 10.0 + 3 * lap);
        });
        RaceScreen.Wait(() => screen.Vm.final, "the finish");
        Assert.False(screen.Driver("02").Active);
        Assert.True(screen.Driver("01").Active);
    }

    [Fact]
    public void Pursuit_ChasersCountAfterThiefsThirdLap_AChaserAheadWins()
    {
        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Pursuit, Laps = 10 });
        // The race has exactly one thief and one chaser.
        var thief = screen.Vm.race.Drivers.Single(d => d.IsThief);
        var chaser = screen.Vm.race.Drivers.Single(d => !d.IsThief);

        screen.Cross(chaser.carid, 9.0);
        // Two crossings before the thief's third lap leave the chaser with 0 laps, because its
        // laps do not count yet.
        screen.Cross(chaser.carid, 12.0);
        Assert.Equal(0, chaser.Laps);
        // Four crossings give the thief three laps, after which the chasers are ready.
        for (int lap = 0; lap <= 3; lap++)
            screen.Cross(thief.carid, 10.0 + 3 * lap);
        Assert.True(screen.Vm.config.PerseguidoresReady);

        for (int lap = 0; lap <= 3; lap++)
            screen.Cross(chaser.carid, 20.0 + 3 * lap);
        // The chaser now has three counted laps and the race is not over. The crossing at 32 s
        // puts it ahead and ends the race, and the Winner event names the chaser.
        Assert.Equal(3, chaser.Laps);
        Assert.False(screen.Vm.final);
        screen.Cross(chaser.carid, 32.0);
        RaceScreen.Wait(() => screen.Vm.final, "the catch");
        Assert.Equal(chaser.Name, screen.Vm.race.Events.Last(e => e.Type == raceEventType.Winner).Driver);
    }

    /// <summary>Chooses the mode in the mode popup (paid, by the test's own call) and returns the settings it sends.</summary>
    private static RaceConfig Choose(string mode)
    {
        RaceConfig chosen = null;
        // A fresh object is the subscriber, and ??= keeps only the first config sent.
        MessagingCenter.Subscribe<RaceConfig>(new object(), "CHANGE_GAMEMODE", c => chosen ??= c);
        // Paid, so premium modes such as "9" send their config instead of an error dialog.
        Evvilio.Services.PurchaseService.online = true;
        try
        {
            PhonePlatform.Run(async () =>
            {
                var popup = new RaceChangeModePage();
                await MopupService.Instance.PushAsync(popup);
                ((Evvilio.ViewModels.RaceChangeModeViewModel)popup.BindingContext).ModeSelectCommand.Execute(mode);
            });
            RaceScreen.Wait(() => chosen != null, "the mode");
        }
        finally
        {
            Evvilio.Services.PurchaseService.online = false;
        }
        return chosen;
    }

    [Fact]
    public void Hunting_FromThePopup_PowerByPosition_WinnerAtItsLaps()
    {
        screen.StartRace(Choose("9"));
        screen.Cross("01", 10.0);
        screen.Cross("02", 10.5);
        // Car 01's first lap, completed ahead of 02, brings the REDU acknowledgement and cuts its
        // power to 70. When 02 completes its lap, its speed is 100.
        Acked("REDU", "01", () => screen.Cross("01", 15.0));
        Assert.Equal(70, screen.Driver("01").GeneralStatus.Power);
        screen.Cross("02", 16.0);
        Assert.Equal(100, screen.Driver("02").currentSpeed);

        // Nine more crossings (18 s to 42 s) take car 01 to 10 laps and the win.
        for (int lap = 2; lap <= 10; lap++)
            screen.Cross("01", 12.0 + 3 * lap);
        RaceScreen.Wait(() => screen.Vm.final, "the finish");
        Assert.True(screen.Driver("01").Winner);
        Assert.Equal(10, screen.Driver("01").Laps);
    }

    [Fact]
    public void Quick_FromThePopup_CountsLaps_EndsAtTen()
    {
        screen.StartRace(Choose("3"));
        // Eleven crossings give ten laps, and Quick ends the race there.
        for (int lap = 0; lap <= 10; lap++)
            screen.Cross("01", 10.0 + 3 * lap);
        RaceScreen.Wait(() => screen.Vm.final, "the finish");
        Assert.Equal(10, screen.Driver("01").Laps);
    }

    [Fact]
    public void Madness_ChangesEveryCarsLane()
    {
        // Starting a Madness race must bring the unit's SILE acknowledgement for car 02.
        Acked("SILE", "02", () => screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Maddness, Laps = 5 }));
    }
}
