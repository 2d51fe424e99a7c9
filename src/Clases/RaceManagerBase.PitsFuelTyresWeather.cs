/*
 * Simulates pit stops, fuel, tyre wear, weather and the race clock for the drivers in
 * `race.Drivers`, and sends the resulting speed, brake and other commands to the cars through
 * `BluetoothManager`. Several methods run on repeating dispatcher timers and stop themselves by
 * returning false once `final` is set or their work is done. They share the manager's fields:
 * `PitList`, the `weatherList`/`weatherTick` pair, the `fuelAnnoucement` and `tyreAnnoucement`
 * flags, and `racePaused`, `raceStarted` and `final`. `WeatherConfiguration` has to fill
 * `weatherList` before `ControlCarPit` or `WeatherManagement` index it. `SetGasoil` sets the
 * `gasoilDecrease` rate that both refuelling and fuel consumption use.
 */
using SyneDex.Entities;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Media;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views.Widgets;
using Evvilio.Views;
using Evvilio.Clases.Yeelight;
using Evvilio.Platform.Services;
using System.Globalization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Color = Microsoft.Maui.Graphics.Color;
using Image = Microsoft.Maui.Controls.Image;

namespace Evvilio.Clases;
public abstract partial class RaceManagerBase : BaseViewModel<Drivers>
{
    /// <summary>
    /// Handles one pit tick for a car. It returns true while the car is in `PitList` and is serving
    /// a box penalty, being refuelled or having its tyres changed. It returns false when the car is
    /// not in `PitList`, is a Junior without `JuniorBox`, or has nothing left to do.
    /// </summary>
    public bool ControlCarPit(string carID)
    {
        Drivers driver = race.Drivers.Where(d => d.carid == carID).First();
        if (!PitList.Contains(carID))
            return false;
        // `TimeInPit` goes up by one on each call while the car is in the pit, so
        // `BoxPenalizationTime` and `TyreChangeSeconds` are measured in calls to this method.
        driver.TimeInPit++;
        // A pending box penalty takes over the whole stop. No fuel or tyre work happens until the
        // penalty has been held for `BoxPenalizationTime` ticks, and after that the counters are
        // reset and the stop is counted.
        if (driver.PitBoxSpeedPenalty)
        {
            if (driver.TimeInPit >= appGlobalSettings.BoxPenalizationTime)
            {
                driver.PitBoxSpeedPenalty = false;
                driver.PitBoxSpeedLaps = -1;
                driver.TimeInPit = 0;
                driver.Stops++;
                // A Junior is only flagged for a tyre pit when it has `JuniorBox`; every other
                // driver always is.
                if (driver.Junior)
                    driver.TyrePit = driver.JuniorBox ? true : false;
                else
                    driver.TyrePit = true;
                driver.TyreChanged = false;
                driver.PitBoxSpeedPenaltyWaiting = false;
                driver.PitLapPenalty = true;
            }
            else
            {
                driver.PitBoxSpeedPenaltyWaiting = true;
            }
            return true;
        }
        // Only non-Junior drivers, and Juniors with `JuniorBox`, get pit service.
        if (driver.Junior ? (driver.JuniorBox ? true : false) : true)
        {
            // Work is needed when fuel or tyres are below 1 (full), or when the mounted tyre's
            // weather differs from the current weather entry. An "N" entry never forces a change
            // on its own.
            if (driver.GasoilQuantity != 1 || driver.TyreQuantity != 1 ||
            (driver.weatherTyre != weatherList[weatherTick] && weatherList[weatherTick] != "N"))
            {
                // Each tick adds twice the per-lap fuel rate, capped at 1. For example, a
                // `gasoilDecrease` of 0.1 takes a car from 0.5 to 0.7 in one tick and from 0.9 to
                // exactly 1.
                if (driver.GasoilQuantity + (driver.gasoilDecrease * 2) > 1)
                    driver.GasoilQuantity = 1;
                else
                    driver.GasoilQuantity += driver.gasoilDecrease * 2;
                driver.GasEmpty = false;
                driver.GasoilShow = driver.GasoilQuantity * 100;
                // Non-App drivers get their tyres changed once per stop, and only after
                // `TyreChangeSeconds` ticks in the pit.
                if (!driver.App && !driver.TyreChanged)
                    if (driver.TimeInPit >= config.TyreChangeSeconds)
                    {
                        // When weather is enabled, the car's `TyreS1` choice is fitted. Without
                        // weather, `TyreChanges` picks `TyreS2`, `TyreS3` or `TyreS4` in turn.
                        if (config.Weather)
                        {
                            driver.TyreType = GetTyre((int)driver.SelectedCar.TyreS1);
                        }
                        else
                        {
                            if (PurchaseService.online)
                            {
                                // This is the fallback when `TyreChanges` is 3 or more and no
                                // switch case replaces it. With `online` true it is the hard tyre.
                                driver.TyreType = GetTyre(3);
                                switch (driver.TyreChanges)
                                {
                                    case 0:
                                        driver.TyreType = GetTyre((int)driver.SelectedCar.TyreS2);
                                        break;
                                    case 1:
                                        driver.TyreType = GetTyre((int)driver.SelectedCar.TyreS3);
                                        break;
                                    case 2:
                                        driver.TyreType = GetTyre((int)driver.SelectedCar.TyreS4);
                                        break;
                                }
                            }
                        }
                        driver.TyreChanges++;
                        driver.TyreChanged = true;
                        driver.TyrePit = false;
                        driver.TyreQuantity = 1;
                        driver.TyreShow = driver.TyreQuantity * 100;
                        driver.Pinchazo = false;
                        if (driver.TyreChanged)
                        {
                            // While the current entry is "LL" a wet tyre is fitted, whatever
                            // `TyreType` was chosen above.
                            if (weatherList[weatherTick] == "LL")
                            {
                                SetNewTyre(driver, enumTyre.Wet, true);
                            }
                            else
                                SetNewTyre(driver, driver.TyreType.Type, true);
                            // Because `&&` binds tighter than `||`, normal speed and brake come
                            // back for rain tyres in "LL", for "S" tyres outside "LL", and always
                            // when the current entry is "N".
                            if ((driver.weatherTyre == "LL" && weatherList[weatherTick] == "LL") ||
                                (driver.weatherTyre == "S" && weatherList[weatherTick] != "LL" || weatherList[weatherTick] == "N"))
                            {
                                // Restored values depend on the driver type. Juniors get
                                // `JuniorSpeed` with brake 100, simulation mode uses the fuel and
                                // spoiler penalties, and otherwise the car's own `SpeedLimit` and
                                // `Brake` are used.
                                if (driver.Junior)
                                {
                                    driver.currentSpeed = Convert.ToInt32(driver.JuniorSpeed);
                                    driver.currentFreno = 100;
                                }
                                else
                                {
                                    if (config.Simulation)
                                    {
                                        driver.currentSpeed = driver.speedPenalty;
                                        driver.currentFreno = driver.frenoPenalty;
                                    }
                                    else
                                    {
                                        driver.currentSpeed = driver.SelectedCar.SpeedLimit;
                                        driver.currentFreno = driver.SelectedCar.Brake;
                                    }
                                }

                            }
                        }
                    }
                // `PitPrepared` makes this block run once per stop, and only when the car has
                // neither the Pinchazo flag nor an empty tank.
                if (!driver.Pinchazo && !driver.GasEmpty && !driver.PitPrepared)
                {
                    driver.PitPrepared = true;
                    BluetoothManager.WriteCarSetting(driver, "GASO", "0");
                    // `speedPenalty` is set to 50 only for the `WriteCarREDUVariables` call that
                    // follows. It is then zeroed.
                    driver.speedPenalty = 50;
                    WriteCarREDUVariables(driver);
                    // With both penalties zeroed, `SetGasoil` recomputes the fuel rate, and the
                    // speed penalty where its `GasoilType` case sets one. The shared box
                    // announcements are re-armed for the next warning.
                    driver.frenoPenalty = 0;
                    driver.speedPenalty = 0;
                    fuelAnnoucement = false;
                    tyreAnnoucement = false;
                    SetGasoil(driver);
                }
                return true;
            }
            else
            {
                // This path is reached only when fuel and tyres are full and the tyres suit the
                // weather. The car still counts as in the pit until `TyreChangeSeconds` ticks have
                // passed.
                if (driver.TyreQuantity == 1)
                {
                    if (driver.weatherTyre == weatherList[weatherTick] || weatherList[weatherTick] == "N")
                    {
                        driver.TyrePit = false;
                        if (driver.TimeInPit < config.TyreChangeSeconds)
                            return true;
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Runs the race clock. `raceTime` is the finish instant, and a one-second dispatcher timer
    /// moves `race.RaceTimer` toward it until time runs out or `final` is set. After that it
    /// performs the end-of-race work once.
    /// </summary>
    protected void RaceTimerManager()
    {
        // The finish is `config.Minutes` after the current `RaceTimer`. For example, a 10-minute
        // race first shows 00:10:00.
        raceTime = race.RaceTimer.AddMinutes(config.Minutes);
        goal.Text = (raceTime - race.RaceTimer).ToString(@"hh\:mm\:ss");

        Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(1), () =>
        {
            // While paused the timer keeps running but the clock does not advance.
            if (!racePaused)
            {
                if (!final && raceTime > race.RaceTimer)
                {
                    race.RaceTimer = race.RaceTimer.AddSeconds(1);
                    widgetMaster.Update(WidgetType.CurrentTime);
                    var time = raceTime - race.RaceTimer;
                    // Spoken warnings come only on whole minutes. With 4:00 left it announces 4
                    // using the `RaceManagerPage_55` format, and with 1:00 left it uses
                    // `RaceManagerPage_54`.
                    if (time.Seconds == 0 && time.Minutes != 0)
                    {
                        if (time.Minutes == 1)
                        {
                            Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerPage_54"));
                        }
                        else
                        {
                            Text2Speech(string.Format(ResourceManagerHelper.GetTranslation("RaceManagerPage_55"), time.Minutes));
                        }
                    }
                    if (config.RaceMode == Race.RaceMode.FormulaE)
                    {
                        goal.Text = (raceTime - race.RaceTimer).ToString(@"hh\:mm\:ss");
                        // In Formula E mode, each active boost on a non-phantom, non-Junior driver
                        // counts down one second per tick and is shown in `Message`.
                        var lockedDrivers = race.Drivers.Where(@as => !@as.Phantom && !@as.Junior && @as.IsBoostActive == true);
                        foreach (var driver in lockedDrivers)
                        {
                            driver.CurrentTimeBoost = driver.CurrentTimeBoost.AddSeconds(-1);
                            driver.Message = driver.CurrentTimeBoost.ToString(@"mm\:ss");
                            // The boost ends when CurrentTimeBoost reaches 0:00.
                            if (driver.CurrentTimeBoost.Minute == 0 && driver.CurrentTimeBoost.Second == 0)
                            {
                                // When a boost expires, the speed drops back to 75 (or
                                // `JuniorSpeed` for a Junior) and is sent to the car.
                                driver.IsBoostActive = false;
                                if (!driver.Junior)
                                    driver.currentSpeed = 75;
                                else
                                    driver.currentSpeed = Convert.ToInt32(driver.JuniorSpeed);
                                WriteCarREDUVariables(driver);
                            }
                        }
                    }
                    else
                    {
                        goal.Text = (raceTime - race.RaceTimer).ToString(@"hh\:mm\:ss");
                    }
                    return true;
                }
                else
                {
                    // Music volume is restored on a 0–10 scale, so a `MusicVolume` of 7 becomes
                    // 0.7.
                    if (appGlobalSettings.BackgroundMusic)
                    {
                        AudioService.SetVolume((float)appGlobalSettings.MusicVolume / (float)10);
                    }
                    // Setting `final` also makes the other timers in this class stop on their next
                    // tick.
                    final = true;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnSafetyCarStart.IsVisible = false;
                        btnSafetyCarEnd.IsVisible = false;
                    });
                    race.SafetyCarDeployed = false;
                    foreach (var driver in race.Drivers)
                    {
                        // Any driver still owing a box speed penalty at the finish is
                        // disqualified.
                        if (driver.PitBoxSpeedPenalty)
                        {
                            driver.Descalificado = true;
                        }
                    }
                    EndOfTime();
                    DriverStatsController controller = new DriverStatsController();
                    // For each phantom car, `AUTO` is cleared (when `PhantomAuto` is on) and
                    // `FRENO` is set to 100. For other drivers who are not `Invitado`, the fastest
                    // lap and the position, stops and laps are saved.
                    foreach (var d in race.Drivers)
                    {
                        if (d.Phantom)
                        {
                            MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                if (appGlobalSettings.PhantomAuto)
                                    await BluetoothManager.Write(d.carid, "AUTO", "0");
                                await BluetoothManager.Write(d.carid, "FRENO", "100");
                            });
                        }
                        else
                        {
                            MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                if (!d.Invitado)
                                    await InsertFastestLap(d);
                                if (!d.Invitado)
                                    if (!d.App)
                                    {
                                        await controller.Insert(new DriverStatsDB()
                                        {
                                            DriverID = d.ID,
                                            Position = d.Index,
                                            Stops = d.Stops,
                                            Laps = d.Laps
                                        });
                                    }
                                    else
                                    {
                                        // App drivers get a stats row only when they have an
                                        // `AppID`.
                                        if (!string.IsNullOrEmpty(d.AppID))
                                        {
                                            await controller.Insert(new DriverStatsDB()
                                            {
                                                DriverID = d.ID,
                                                Position = d.Index,
                                                Stops = d.Stops,
                                                Laps = d.Laps
                                            });
                                        }
                                    }
                            });
                        }
                    }
                }
                // Returning false stops the timer, so the end-of-race block runs once.
                return false;
            }
            return true;
        });
    }

    /// <summary>
    /// For a phantom car, compares its entry in `occuppedLines` with the other cars that share the
    /// same value in field [1]. If this car's time in field [2] minus another car's time is 2 or
    /// less, `SILE` is sent twice, one second apart, and the loop stops at the first such car.
    /// </summary>
    protected async Task PhantomChangeLineManager(Drivers driver)
    {
        IEnumerable<string[]> carOtherCarFound;
        double AppliedDeceleration = 0;
        try
        {
            var carFound = occuppedLines.Where(d => d[0] == driver.carid);
            if (carFound.Count() > 0)
            {
                carOtherCarFound = occuppedLines.Where(d => d[1] == carFound.First()[1] && d[0] != driver.carid);
                foreach (var line in carOtherCarFound)
                {
                    // The times are parsed with the es-ES culture, so they use a comma decimal
                    // separator. For example, "12,5" minus "11,0" gives 1.5, which triggers the
                    // command.
                    var mongoose2TimeOtherCar = Double.Parse(line[2], new CultureInfo("es-ES"));
                    AppliedDeceleration = Double.Parse(carFound.First()[2], new CultureInfo("es-ES")) - mongoose2TimeOtherCar;
                    // A negative difference also passes this test, so it fires whether this car's
                    // time is higher or lower.
                    if (AppliedDeceleration <= 2)
                    {
                        await BluetoothManager.WriteCarSetting(driver, "SILE", "");
                        await Task.Delay(1000);
                        await BluetoothManager.WriteCarSetting(driver, "SILE", "");
                        break;
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Every two seconds, sends `SILE` to every non-phantom driver on a background task. It pauses
    /// with the race and stops on the first tick after `final`.
    /// </summary>
    protected void MadnessChangeLineManager()
    {
        try
        {
            int time = 2;
            Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(time), () =>
            {
                if (!racePaused) { Task.Run(async () =>
                {
                    // `final` is checked again inside the task because it can change between
                    // scheduling and running.
                    if (!final)
                    {
                        foreach (var driver in race.Drivers.Where(d => !d.Phantom))
                        {
                            await BluetoothManager.WriteCarSetting(driver, "SILE");
                        }
                    }
                }); return !final; }
                return true;
            });
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Consumes one step of fuel for the driver at `carIndex`, warns once when the fuel is nearly
    /// out, and sends `GASO` or `STOP` to the car when the tank empties, depending on
    /// `FuelEmptyMode`.
    /// </summary>
    protected async Task FuelManagement(string carid, int carIndex)
    {
        try
        {
            if (config.Gasoil)
            {
                // The base step is the driver's `gasoilDecrease`, set by `SetGasoil`.
                decimal speedCoef = race.Drivers[carIndex].gasoilDecrease;
                if (appGlobalSettings.Simulation)
                {
                    if (race.Drivers[carIndex].Speed != 0)
                    {
                        if ((race.Drivers[carIndex].Speed - appGlobalSettings.SimulationSpeedReference) != 0)
                        {
                            // In simulation mode, speed above the reference raises consumption by
                            // one hundredth per unit of difference. For example, a step of 0.1 at
                            // speed 80 against a reference of 70 becomes 0.2. Slower driving
                            // lowers it, but never below 0.01.
                            speedCoef += (decimal)((race.Drivers[carIndex].Speed - appGlobalSettings.SimulationSpeedReference) / (double)100);
                        }
                        if ((speedCoef) <= 0)
                        {
                            speedCoef = 0.01M;
                        }
                    }
                }

                // The fuel level never goes below 0, and `GasoilShow` is the level as a
                // percentage.
                if ((race.Drivers[carIndex].GasoilQuantity - speedCoef) <= 0)
                {
                    race.Drivers[carIndex].GasoilQuantity = 0;
                    race.Drivers[carIndex].GasoilShow = 0;
                }
                else
                {
                    race.Drivers[carIndex].GasoilQuantity -= speedCoef;
                    race.Drivers[carIndex].GasoilShow = race.Drivers[carIndex].GasoilQuantity * 100;
                }

                // The warning fires when fewer than two steps remain. `fuelAnnoucement` is shared
                // by all drivers, so after the first warning the others stay silent until
                // `ControlCarPit` re-arms it.
                if (race.Drivers[carIndex].GasoilQuantity - (speedCoef * 2) < 0 && !fuelAnnoucement)
                {
                    if (appGlobalSettings.SoundBox)
                        Text2Speech($"{race.Drivers[carIndex].Name} ¡Box!");
                    fuelAnnoucement = true;
                }

                // The `GasEmpty` flag makes the empty-tank handling run once, until a pit stop
                // clears it. It drops speed to 30.
                if ((race.Drivers[carIndex].GasoilQuantity - speedCoef) <= 0)
                {
                    if (!race.Drivers[carIndex].GasEmpty)
                    {
                        race.Drivers[carIndex].GasoilQuantity = 0;
                        race.Drivers[carIndex].currentSpeed = 30;
                        race.Drivers[carIndex].GasEmpty = true;
                        // In mode 0, `GASO 1` is sent unless the Pinchazo flag has already stopped
                        // the car. Any other mode sends `STOP`.
                        if (appGlobalSettings.FuelEmptyMode == 0)
                        {
                            if (!race.Drivers[carIndex].Pinchazo)
                            {
                                await BluetoothManager.Write(race.Drivers[carIndex].carid, "GASO", "1");
                                return;
                            }
                        }
                        else
                        {
                            await BluetoothManager.Write(race.Drivers[carIndex].carid, "STOP");
                            return;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Sends a lights command only when the wanted state differs from the last one recorded in
    /// `GeneralStatus`, so repeated calls do not resend it.
    /// </summary>
    protected async Task LightsManagement(Drivers driver)
    {
        if (driver.Lights != driver.GeneralStatus.LightsOn)
        {
            await BluetoothManager.WriteCarSetting(driver, driver.Lights ? "SILU" : "NOLU");
            driver.GeneralStatus.LightsOn = driver.Lights;
        }
    }
    /// <summary>
    /// Builds the weather sequence for the race and resets the icon and lights to sunny. The list
    /// is only read through `weatherTick`, which `WeatherManagement` moves forward.
    /// </summary>
    protected async Task WeatherConfiguration()
    {
        weatherList.Clear();
        // Starting at 1 lets `WeatherManagement` compare each entry with the one before it.
        weatherTick = 1;
        weatherIcon.Source = "wsun.png";
        weatherIcon.IsAnimationPlaying = true;
        YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnSunnyWeather);
        // With weather enabled, 301 entries are generated (indexes 0 to 300), and the first three
        // are always "S". Each later entry depends only on the entry before it.
        if (config.Weather)
        {
            string lastestCondition = "S";
            for (int i = 0; i <= 300; i++)
            {
                if (i < 3)
                    weatherList.Add("S");
                else
                {
                    switch (lastestCondition)
                    {
                        case "S": //Happy path sunny
                            // `Next(0, 100)` returns 0–99 and the test uses `<=`. So a
                            // `RainProbability` of 20 moves from "S" to "N" on 21 of the 100
                            // values, and a probability of 0 still moves on 1 in 100.
                            if (new Random().Next(0, 100) <= config.RainProbability)
                            {
                                weatherList.Add("N");
                            }
                            else
                                weatherList.Add("S");
                            break;
                        case "N": //Progress to rain
                            // From "N", the same chance moves to "LL". Otherwise there is an even
                            // split between going back to "S" and staying on "N". "S" and "LL"
                            // never follow each other directly.
                            if (new Random().Next(0, 100) <= config.RainProbability)
                            {
                                weatherList.Add("LL");
                            }
                            else if (new Random().Next(0, 2) == 0)
                            {
                                weatherList.Add("S");
                            }
                            else
                                weatherList.Add("N");
                            break;
                        case "LL": //Rain close
                            // "LL" stays with the rain chance and otherwise eases back to "N".
                            if (new Random().Next(0, 100) <= config.RainProbability)
                            {
                                weatherList.Add("LL");
                            }
                            else
                                weatherList.Add("N");
                            break;
                    }
                    lastestCondition = weatherList.Last();
                }
            }
        }
        else
        {
            // Without weather there are only three sunny entries. `WeatherManagement` stops on its
            // first tick in that case.
            weatherList.Add("S");
            weatherList.Add("S");
            weatherList.Add("S");
        }
    }
    /// <summary>
    /// Every five seconds, once `WeatherChangeSpeed` seconds have passed since the last change
    /// check, it moves to the next weather entry. When the weather changes, it updates the icon,
    /// widget, speech and lights, and resets each eligible driver's speed and brake for their
    /// tyres.
    /// </summary>
    protected void WeatherManagement()
    {
        Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(5), () =>
        {
            // With weather disabled, the timer stops on its first tick.
            if (config.Weather)
            {
                // A safety car or red flag freezes the weather without stopping the timer.
                if (race.SafetyCarDeployed || race.RedFlagDeployed)
                    return true;
                if (raceStarted && !final && !racePaused)
                {
                    var dateControl = weatherCheckDate.AddSeconds(appGlobalSettings.WeatherChangeSpeed);

                    if (DateTime.Now >= dateControl)
                    {
                        if (weatherTick < weatherList.Count())
                        {
                            weatherCheckDate = DateTime.Now;
                            MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                var weather = weatherList[weatherTick];
                                // The announcements and speed changes happen only when the entry
                                // differs from the previous one. Sun and rain are logged to
                                // `race.Events`; cloud is not.
                                if (weather != weatherList[weatherTick - 1])
                                {
                                    race.WeatherShow = weather;
                                    switch (weather)
                                    {
                                        case "S":
                                            weatherIcon.Source = "wsun.png";
                                            weatherIcon.IsAnimationPlaying = true;
                                            widgetMaster.Update(WidgetType.Weather);
                                            if (appGlobalSettings.SoundTiempo)
                                                Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerBase_7"));
                                            YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnSunnyWeather);
                                            race.Events.Add(new RaceEvent() { Date = race.RaceTimer, Type = raceEventType.Sun });
                                            break;
                                        case "N":
                                            weatherIcon.Source = "wcloud.png";
                                            weatherIcon.IsAnimationPlaying = true;
                                            widgetMaster.Update(WidgetType.Weather);
                                            if (appGlobalSettings.SoundTiempo)
                                                Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerBase_8"));
                                            YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnCloudyWeather);
                                            break;
                                        case "LL":
                                            weatherIcon.Source = "wrain.png";
                                            weatherIcon.IsAnimationPlaying = true;
                                            widgetMaster.Update(WidgetType.Weather);
                                            if (appGlobalSettings.SoundTiempo)
                                                Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerBase_9"));
                                            YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnRainWeather);
                                            race.Events.Add(new RaceEvent() { Date = race.RaceTimer, Type = raceEventType.Rain });
                                            break;
                                    }
                                    // Phantom cars, and Juniors without `JuniorBox`, are left
                                    // alone, which matches the drivers `ControlCarPit` services.
                                    foreach (var drv in race.Drivers.Where(d => !d.Phantom && (d.Junior ? (d.JuniorBox ? true : false) : true)))
                                    {
                                        // In "LL", any tyre that is not "LL" is slowed to
                                        // `WrongTyreSpeed`. Rain tyres get their normal speed and
                                        // brake.
                                        if (weather == "LL")
                                        {
                                            if (drv.weatherTyre != "LL")
                                            {
                                                drv.currentSpeed = appGlobalSettings.WrongTyreSpeed;
                                                await WriteCarREDUVariables(drv);
                                            }
                                            else
                                            {
                                                if (drv.Junior)
                                                {
                                                    drv.currentSpeed = Convert.ToInt32(drv.JuniorSpeed);
                                                    drv.currentFreno = 100;
                                                }
                                                else
                                                {
                                                    if (config.Simulation)
                                                    {
                                                        drv.currentSpeed = drv.speedPenalty;
                                                        drv.currentFreno = drv.frenoPenalty;
                                                    }
                                                    else
                                                    {
                                                        drv.currentSpeed = drv.SelectedCar.SpeedLimit;
                                                        drv.currentFreno = drv.SelectedCar.Brake;
                                                    }
                                                }
                                            }
                                        }
                                        else if (weather != "N")
                                        {
                                            // In "S", rain tyres are the wrong choice and are
                                            // slowed. Any other tyre gets the normal values.
                                            if (drv.weatherTyre == "LL")
                                            {
                                                drv.currentSpeed = appGlobalSettings.WrongTyreSpeed;
                                            }
                                            else
                                            {
                                                if (drv.Junior)
                                                {
                                                    drv.currentSpeed = Convert.ToInt32(drv.JuniorSpeed);
                                                    drv.currentFreno = 100;
                                                }
                                                else if (config.Simulation)
                                                {
                                                    drv.currentSpeed = drv.speedPenalty;
                                                    drv.currentFreno = drv.frenoPenalty;
                                                }
                                                else
                                                {
                                                    drv.currentSpeed = drv.SelectedCar.SpeedLimit;
                                                    drv.currentFreno = drv.SelectedCar.Brake;
                                                }
                                            }
                                        }
                                        else if (weather == "N")
                                        {
                                            // "N" never penalises a tyre choice, which matches the
                                            // pit rule that "N" does not force a tyre change.
                                            if (drv.Junior)
                                            {
                                                drv.currentSpeed = Convert.ToInt32(drv.JuniorSpeed);
                                                drv.currentFreno = 100;
                                            }
                                            else if (config.Simulation)
                                            {
                                                drv.currentSpeed = drv.speedPenalty;
                                                drv.currentFreno = drv.frenoPenalty;
                                            }
                                            else
                                            {
                                                drv.currentSpeed = drv.SelectedCar.SpeedLimit;
                                                drv.currentFreno = drv.SelectedCar.Brake;
                                            }
                                        }
                                        // Speed and brake are sent to the car for every eligible
                                        // driver, including those whose values did not change.
                                        await WriteCarREDUVariables(drv);
                                        await WriteCarFRENOVariables(drv);
                                    }
                                }
                            });
                            // The timer stops after the last entry has been reached. With 301
                            // entries, that is 299 advances after the starting tick of 1.
                            if (weatherTick < weatherList.Count() - 1)
                            {
                                weatherTick++;
                                return true;
                            }
                            return false;
                        }
                        else return false;
                    }
                    return true;
                }
                // Before the start, or while paused, it waits and keeps running until `final`.
                return !final;
            }
            return false;
        });
    }
    /// <summary>
    /// Wears the tyres of the driver at `carIndex` by one step, warns once when they are nearly
    /// worn, and when they are worn out sets the Pinchazo flag and sends `GASO` or `STOP` to the
    /// car, depending on `TyreEmptyMode`.
    /// </summary>
    protected async Task TyresManagement(string carid, int carIndex)
    {
        try
        {
            if (config.Tyres)
            {
                if (!race.Drivers[carIndex].Pinchazo)
                {
                    // `TyreLaps` is the number of steps a full tyre lasts, so each step removes
                    // 1/`TyreLaps`. For example, 20 `TyreLaps` removes 0.05 per call.
                    decimal speedCoef = (decimal)race.Drivers[carIndex].TyreLaps;
                    if (appGlobalSettings.Simulation)
                    {
                        if (race.Drivers[carIndex].Speed != 0)
                        {
                            // In simulation mode, speed above the reference shortens tyre life one
                            // step per unit of difference. For example, 20 `TyreLaps` at speed 75
                            // against a reference of 70 gives 15 steps. The floor of 1 means a
                            // single call can use the whole tyre.
                            speedCoef -= (decimal)(race.Drivers[carIndex].Speed - appGlobalSettings.SimulationSpeedReference);
                            if (speedCoef <= 0)
                            {
                                speedCoef = 1M;
                            }
                        }
                    }
                    if (race.Drivers[carIndex].TyreQuantity >= 0)
                    {
                        race.Drivers[carIndex].TyreQuantity -= (1M / speedCoef);
                        if ((race.Drivers[carIndex].TyreQuantity * 100) > 0)
                            race.Drivers[carIndex].TyreShow = race.Drivers[carIndex].TyreQuantity * 100;
                        else
                            race.Drivers[carIndex].TyreShow = 0;
                        // The warning fires when fewer than two steps remain. Like the fuel
                        // warning, `tyreAnnoucement` is shared across drivers and re-armed in
                        // `ControlCarPit`.
                        if (race.Drivers[carIndex].TyreQuantity - ((1M / speedCoef) * 2) < 0 && !tyreAnnoucement)
                        {
                            if (appGlobalSettings.SoundBox)
                                Text2Speech($"{race.Drivers[carIndex].Name} ¡Box!");
                            tyreAnnoucement = true;
                        }
                        // When the next step would reach 0, the tyre is zeroed, the "tyreflat"
                        // icon is shown and speed drops to 30.
                        if (!race.Drivers[carIndex].pinchazo && race.Drivers[carIndex].TyreQuantity - (1M / speedCoef) <= 0)
                        {
                            race.Drivers[carIndex].TyreQuantity = 0;
                            race.Drivers[carIndex].Pinchazo = true;
                            race.Drivers[carIndex].CurrentTyreShow = "tyreflat";
                            race.Drivers[carIndex].currentSpeed = 30;
                            // In mode 0, `GASO 1` is sent unless the tank is already empty. Any
                            // other mode sends `STOP`.
                            if (appGlobalSettings.TyreEmptyMode == 0)
                            {
                                if (!race.Drivers[carIndex].GasEmpty)
                                {
                                    await BluetoothManager.WriteCarSetting(race.Drivers[carIndex], "GASO", "1");
                                    return;
                                }
                            }
                            else
                            {
                                await BluetoothManager.WriteCarSetting(race.Drivers[carIndex], "STOP");
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // Each further call while the Pinchazo flag is set lowers `currentSpeed` by
                    // another 30.
                    race.Drivers[carIndex].currentSpeed -= 30;
                }
            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Speaks a message only while the race is starting or running, so announcements made at other
    /// times are dropped.
    /// </summary>
    public void Text2Speech(string text)
    {
        SpeechOptions settings = null;
        if (!(raceStarted || raceStarting)) return;
        try
        {
            // Speed and volume settings are on a tenths scale. Speed raises the pitch from a base
            // of 0.9.
            float pitch = 0.9f + appGlobalSettings.SpeechSpeed / 10;
            float volume = appGlobalSettings.SpeechVolume / 10;
            settings = new SpeechOptions
            {
                Volume = volume,
                Pitch = pitch,
                Locale = locale
            };
            // Speech runs on a background task and is not awaited, so the timers that call this
            // method do not wait for it to finish.
            Task.Run(async () =>
            {
                await TextToSpeech.Default.SpeakAsync(text, settings);
            });
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Sets the fuel rate from the chosen tank fill, `GasoilType`. A larger `GasoilType` gives more
    /// laps per tank, and in simulation mode a larger speed penalty. Values outside the five cases
    /// leave the driver unchanged.
    /// </summary>
    protected void SetGasoil(Drivers d)
    {
        if (config.Gasoil)
        {
            switch (d.GasoilType)
            {
                case 0: //100%
                    {
                        d.speedPenalty = 100;
                        // Laps per tank come from `FuelTankLaps`. With 40 laps, types 0 and 25
                        // give 10 laps at 0.1 per lap, types 50 and 75 give 20 laps at 0.05, and
                        // type 100 gives 40 laps at 0.025.
                        d.GasoilLaps = appGlobalSettings.FuelTankLaps / 4;
                        d.gasoilDecrease = decimal.One / d.GasoilLaps;
                    }
                    break;
                case 25: //75%
                    {
                        d.speedPenalty = 100;
                        d.GasoilLaps = appGlobalSettings.FuelTankLaps / 4;
                        d.gasoilDecrease = decimal.One / d.GasoilLaps;
                    }
                    break;
                case 50: //50%
                    {
                        if (config.Simulation)
                        {
                            // The half-tank penalty sits midway between 100 and
                            // `PenaltyFuelSizeTank`. For example, a `PenaltyFuelSizeTank` of 80
                            // gives 90 here and 80 for type 100.
                            d.speedPenalty = (100 - ((100 - appGlobalSettings.PenaltyFuelSizeTank) / 2));
                        }
                        d.GasoilLaps = appGlobalSettings.FuelTankLaps / 2;
                        d.gasoilDecrease = decimal.One / d.GasoilLaps;
                    }
                    break;
                case 75: //25%
                    {
                        if (config.Simulation)
                        {
                            d.speedPenalty = (100 - ((100 - appGlobalSettings.PenaltyFuelSizeTank) / 2));
                        }
                        d.GasoilLaps = appGlobalSettings.FuelTankLaps / 2;
                        d.gasoilDecrease = decimal.One / d.GasoilLaps;
                    }
                    break;
                case 100: //0%
                    {
                        if (config.Simulation)
                        {
                            d.speedPenalty = appGlobalSettings.PenaltyFuelSizeTank;
                        }
                        d.GasoilLaps = appGlobalSettings.FuelTankLaps;
                        d.gasoilDecrease = decimal.One / d.GasoilLaps;
                    }
                    break;
            }
        }
        else
        {
            // With fuel disabled, consumption is zero and speed is at 100, so refuelling in
            // `ControlCarPit` adds nothing.
            d.GasoilLaps = 15;
            d.gasoilDecrease = 0M;
            d.speedPenalty = 100;
        }
    }
    /// <summary>
    /// Adds the spoiler setting's effect to the brake and speed penalties. Each case adds 25 points
    /// in total, split between brake and speed. The values are added to whatever the penalties
    /// already hold, so a second call without a reset adds them again.
    /// </summary>
    protected void SetSpoiler(Drivers d)
    {
        if (config.Spoiler)
        {
            switch (d.SpoilerSelected)
            {
                case 0: //100%
                    {
                        d.frenoPenalty += 25;
                    }
                    break;
                case 1: //75%
                    {
                        d.frenoPenalty += 15;
                        d.speedPenalty += 10;
                    }
                    break;
                case 2: //50%
                    {
                        d.frenoPenalty += 10;
                        d.speedPenalty += 15;
                    }
                    break;
                case 3: //25%
                    {
                        d.speedPenalty += 25;
                    }
                    break;
            }
        }
    }
    /// <summary>
    /// Builds the tyre description for a compound index, with its consumption setting and icon.
    /// </summary>
    public TyreType GetTyre(int t)
    {
        // Without `PurchaseService.online`, every index returns an intermediate tyre that uses the
        // hard-tyre consumption.
        if (!PurchaseService.online)
        {
            return new TyreType()
            {
                Type = enumTyre.Intermedio,
                Laps = appGlobalSettings.SimulationTyreHardConsumption,
                Image = ImageSource.FromFile("tyreintermediate.png"),
            };
        }
        switch (t)
        {
            case 0:
                return new TyreType()
                {
                    Type = enumTyre.ExtraBlando,
                    Laps = appGlobalSettings.SimulationTyreExtraSoftConsumption,
                    Image = ImageSource.FromFile("tyreextrasoft.png"),
                };
            case 1:
                return new TyreType()
                {
                    Type = enumTyre.Blando,
                    Laps = appGlobalSettings.SimulationTyreSoftConsumption,
                    Image = ImageSource.FromFile("tyresoft.png"),
                };
            case 2:
                return new TyreType()
                {
                    Type = enumTyre.Intermedio,
                    Laps = appGlobalSettings.SimulationTyreIntermediateConsumption,
                    Image = ImageSource.FromFile("tyreintermediate.png"),
                };
            case 3:
                return new TyreType()
                {
                    Type = enumTyre.Duro,
                    Laps = appGlobalSettings.SimulationTyreHardConsumption,
                    Image = ImageSource.FromFile("tyrehard.png"),
                };
            case 4:
                return new TyreType()
                {
                    Type = enumTyre.Wet,
                    Laps = appGlobalSettings.SimulationTyreRainConsumption,
                    Image = ImageSource.FromFile("tyrewet.png"),
                };
            // Indexes outside 0–4 get the same intermediate tyre with hard-tyre consumption as the
            // offline case.
            default:
                return new TyreType()
                {
                    Type = enumTyre.Intermedio,
                    Laps = appGlobalSettings.SimulationTyreHardConsumption,
                    Image = ImageSource.FromFile("tyreintermediate.png"),
                };
        }
    }
}
