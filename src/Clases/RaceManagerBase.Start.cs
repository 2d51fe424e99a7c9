/*
 * Resets, validates and starts races for the race manager view model, and runs the timers that
 * keep a race going. _RestartCommand optionally asks for confirmation, then clears per-driver
 * state, the race clock and the screen; _StartCommand checks the preconditions for the chosen race
 * mode, picks a text-to-speech locale and hands off to InitializeRace. InitializeRace drives the
 * start lights from a one-second dispatcher timer and, at a random second from 5 to 8, sets
 * raceStarted and launches the phantom, madness, weather and timing logic. The shared flags
 * raceStarted, final and raceStarting, together with the semaforoPosi counter, are read by these
 * timers and the pit timers to decide when they stop.
 */
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Platform.Services;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views;
using Evvilio.Views.Widgets;
using SyneDex.Entities;
using System.Runtime.CompilerServices;

using Models = Evvilio.Models;

namespace Evvilio.Clases;

public abstract partial class RaceManagerBase : BaseViewModel<Drivers>
{
    /// <summary>
    /// Restarts the current race. Online races with a connected player first get a partial reset of
    /// local drivers only. The full reset then runs only if no race is running or the user confirms
    /// the dialog. Online races skip the per-driver reset, clock reset and reload that offline
    /// races get.
    /// </summary>
    public async Task _RestartCommand()
    {
        // With an online player connected, only local (non-online) drivers are cleared here, and
        // only when the race has not started or the first local driver has no laps yet.
        if (config.RaceMode == Race.RaceMode.Online && PlayerConnectedOnline)
        {
            // AFTER FINISH WHEN USERS ARE CONNECTED ONLINE, THEY ARE DISCONNECTED AFTER CLOSE THE POPUP, SO NO NEED TO RESTART VARIABLES
            if (raceStarted == false || race.Drivers.Where(d => !d.IsOnline).First().Laps <= 0)
            {
                foreach (var item in race.Drivers.Where(d => !d.IsOnline))
                {
                    // Unlike the offline reset below, this leaves BestLap, Speed and the boost and
                    // pit-speed penalty fields as they are, and sets GasoilShow straight to 100
                    // instead of calling SetGasoil.
                    item.Index = item.Index; item.Laps = 0; item.LapsShow = "0"; item.AllLapsTimes = 0; item.Box = false;
                    item.Descalificado = false; item.LastLap = 0; item.LastLapShow = 0; item.LastLapShowFormatted = new DateTime();
                    item.SafetyCarCalls = 0; item.Stops = 0; item.GasoilQuantity = 1; item.TyreQuantity = 1;
                    item.GasEmpty = false; item.Pinchazo = false; item.GasoilShow = 100;
                    item.TyreShow = 100; item.speedPenalty = 0;
                    item.frenoPenalty = 0; item.Winner = false; item.TyrePit = false;
                    item.HasFastestLap = false; item.TyreChanges = 0; item.TimePitShow = 0; item.PitPrepared = false;
                    // Phantom safety cars get their start/finish message restored, because the
                    // text may have changed during the race.
                    if (item.PhantomSafetyCar)
                    {
                        item.MessageSF = ResourceManagerHelper.GetTranslation("RaceManagerPage_60");
                    }
                }

                // SetGameMode is only queued on the main thread and not awaited, so
                // widgetMaster.Clear on the next line may run before it.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    SetGameMode(true);
                }
                );
                widgetMaster.Clear();
            }
        }

        // A race still running is ended only once the user confirms; a cancel leaves it as it is.
        var confirm = true;
        if (raceStarted)
        {
            var popup = new CustomDialogPage(
                 ResourceManagerHelper.GetTranslation(
                  "RaceManagerBase_5"),
                 ResourceManagerHelper.GetTranslation(
                   "RaceManagerBase_6"), true, true);
            await MopupService.Instance.PushAsync(popup, true);

            // PopupClosedTask completes when the dialog closes. A false result skips everything
            // below, so timers, drivers and UI keep their current state.
            confirm = await popup.PopupClosedTask;
        }

        if (confirm)
        {
            // Clearing raceStarted makes the TimerControl timer return false on its next tick,
            // which stops it. It also stops DisplayTimeInPit from counting pit time.
            raceStarted = false; final = false; race.SafetyCarDeployed = false;

            race.Events = new List<RaceEvent>();
            // Tells any subscribed light integration that no race is running. The handler may be
            // null, hence the conditional invoke.
            Yeelight.YeelightEvents.OnLightEvent?.Invoke("", Yeelight.YeelightEventsEnum.OnRaceNotStarted);



            MainThread.BeginInvokeOnMainThread(() =>
            {
                PitList.Clear();
                BluetoothManager.ClearQueue();
                // The Bluetooth queue is emptied first, and PreparingPhase then runs when the
                // queue reports it is empty.
                BluetoothManager.OnQueueEmpty += PreparingPhase;
                gridStart.IsVisible = true; btnStart.Text = ResourceManagerHelper.GetTranslation("RaceManagerPage_20");
                // Rewinds the start-light animation to its first frame so the next InitializeRace
                // starts from red, and hides the light panel.
                imgSemaforo.SeekTo(TimeSpan.Zero); stackSemaforo.IsVisible = false;
                btnFinalize.IsVisible = false; btnRestart.IsVisible = false; btnResult.IsVisible = false; btnSafetyCarStart.IsVisible = false; btnSafetyCarEnd.IsVisible = false;
                btnEndRedFlag.IsVisible = false; btnPenalty.IsVisible = false;
                race.SafetyCarDeployed = false; race.RedFlagDeployed = false;
                config.PerseguidoresReady = false;
                // occuppedLines is refilled per driver in InitializeRace, so it has to be emptied
                // here to avoid carrying over entries from the previous race.
                occuppedLines.Clear();
                // This overrides the gridStart visibility set a few lines above: free mode never
                // shows the start grid, every other mode shows it.
                if (config.RaceMode == Race.RaceMode.Free)
                {
                    gridStart.IsVisible = false;

                }
                else
                {
                    gridStart.IsVisible = true;
                }



            }
            );
            // Online races keep their driver list as shaped by the partial reset above. Every
            // other mode clears all drivers, including phantoms, and reloads the list.
            if (config.RaceMode != Race.RaceMode.Online)
            {
                foreach (var item in race.Drivers)
                {
                    // Index is zeroed here, while the online branch keeps it. BestLap and its
                    // formatted display are also cleared, so InsertFastestLap only sees laps from
                    // the new race.
                    item.Index = 0; item.Laps = 0; item.LapsShow = "0"; item.AllLapsTimes = 0; item.BestLap = 0; item.BestLapShowFormatted = new DateTime(); item.Box = false;
                    item.Descalificado = false; item.LastLap = 0; item.LastLapShow = 0; item.LastLapShowFormatted = new DateTime();
                    item.SafetyCarCalls = 0; item.Stops = 0; item.TyreChanges = 0; item.GasoilQuantity = 1; item.TyreQuantity = 1;
                    item.GasEmpty = false; item.Pinchazo = false;
                    item.TyreShow = 100; item.speedPenalty = 0;
                    item.frenoPenalty = 0; item.Winner = false; item.TyrePit = false;
                    item.Speed = 0; item.IsBoostActive = false; item.NumberOfTimesBoostActivated = 0; item.Active = true;
                    // PitBoxSpeedLaps goes back to -1, not 0, as its idle value.
                    item.IsThief = false; item.PitBoxSpeedPenalty = false; item.PitBoxSpeedLaps = -1;
                    item.PitBoxSpeedPenaltyWaiting = false; item.HasFastestLap = false;
                    item.PitPrepared = false;
                    item.LapsTime = new();
                    // Fuel display is set through SetGasoil rather than a fixed 100, so it follows
                    // whatever rule that method applies per driver.
                    SetGasoil(item);
                    // Every driver gets the start/finish message again, not only phantom safety
                    // cars as in the online branch.
                    item.MessageSF = ResourceManagerHelper.GetTranslation("RaceManagerPage_60");
                }

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    SetGameMode(true);
                }
                );

                // The race clock and raceTime go back to default DateTime values. TimerControl
                // later adds one second per tick to race.RaceTimer.
                race.RaceTimer = new();
                raceTime = new();
                race.Laps = 0;
                // FastestLap starts at a very large value rather than 0, while the displayed
                // fastest lap fields are zeroed.
                race.FastestLap = 9.999999999999E+12;
                race.FastestLapShow = 0;
                race.FastestLapShowFormatted = new DateTime();


                widgetMaster.Clear();
                // ExecuteLoadItemsCommand runs only after a one-second pause, once the widgets
                // have been cleared.
                await Task.Delay(1000);
                await ExecuteLoadItemsCommand();

            }

        }
    }

    /// <summary>
    /// Stores the driver's best lap as a local time for the selected track. It does nothing when no
    /// track is selected, when the stored times come back null, or when a record with the same
    /// user, car and time already exists.
    /// </summary>
    public async Task InsertFastestLap(Drivers driver)
    {

        TrackController trackCTRL = new();

        var selectedTrack = await trackCTRL.GetSelectedTrack();

        if (selectedTrack != null)
        {
            var times = await trackCTRL.GetTrackTimes(selectedTrack.ID);

            // The duplicate check needs all three to match. For example, a stored 12.5 for the
            // same user and car blocks a new 12.5, but a 12.4 is inserted.
            if (times != null && times.Where(d => d.LocalUserID == driver.ID && d.LocalCarID == driver.SelectedCar.ID && d.Time == driver.BestLap).Count() == 0)
            {
                var trackTimesDB = new TrackTimeDB();

                // Records from this path are always marked as local (not online).
                trackTimesDB.Online = false;
                trackTimesDB.LocalUserID = driver.ID;
                trackTimesDB.LocalCarID = driver.SelectedCar.ID;
                trackTimesDB.TRACKID = selectedTrack.ID;
                trackTimesDB.Time = driver.BestLap;
                // Speed is whatever the driver's Speed holds when this is called, not a value
                // captured at the moment of the best lap.
                trackTimesDB.Speed = driver.Speed;

                await trackCTRL.Insert(trackTimesDB);
            }
        }

    }

    /// <summary>
    /// Runs the start checks in a fixed order. The first check that fails shows a dialog and
    /// returns without starting. When all pass, a speech locale is chosen and InitializeRace begins
    /// the start sequence.
    /// </summary>
    public async Task _StartCommand()
    {

        // At least one driver must be something other than a phantom safety car. A list holding
        // only phantom safety cars counts as empty.
        if (race.Drivers.Where(d => !d.PhantomSafetyCar).Count() == 0)
        {
            var popup = new CustomDialogPage(
               ResourceManagerHelper.GetTranslation(
                "General_ERROR"),
               ResourceManagerHelper.GetTranslation(
                "RaceManagerPage_26"), false, true);
            await MopupService.Instance.PushAsync(popup, true);
            return;
        }

        // The first time a phantom driver takes part, the flag is saved and an info dialog is
        // shown. The method then returns, so the user has to press start again. Later starts skip
        // this block.
        if (!appGlobalSettings.AlreadyPlayedWithPhantom)
        {
            if (race.Drivers.Where(d => d.Phantom).Count() > 0)
            {
                appGlobalSettings.AlreadyPlayedWithPhantom = true;
                // The stored settings record is read, this one field is copied into it, and it is
                // written back, so other stored settings are kept.
                ConfigController ctrl = new();
                ConfigDB appGlobalSettingsDB = await ctrl.Get();

                appGlobalSettingsDB.AlreadyPlayedWithPhantom = appGlobalSettings.AlreadyPlayedWithPhantom;

                await ctrl.Update(appGlobalSettingsDB);

                var popup = new CustomDialogPage(
                ResourceManagerHelper.GetTranslation(
                 "RaceManagerPage_49"),
                ResourceManagerHelper.GetTranslation(
                "RaceManagerPage_50"), false, true);
                await MopupService.Instance.PushAsync(popup, true);
                return;
            }
        }

        // Same one-time notice as above, for phantom safety cars. A race with both kinds shows the
        // phantom notice on the first press and this one on the second.
        if (!appGlobalSettings.AlreadyPlayedWithPhantomSafety)
        {
            if (race.Drivers.Where(d => d.PhantomSafetyCar).Count() > 0)
            {
                appGlobalSettings.AlreadyPlayedWithPhantomSafety = true;
                ConfigController ctrl = new();
                ConfigDB appGlobalSettingsDB = await ctrl.Get();

                appGlobalSettingsDB.AlreadyPlayedWithPhantomSafety = appGlobalSettings.AlreadyPlayedWithPhantomSafety;

                await ctrl.Update(appGlobalSettingsDB);

                var popup = new CustomDialogPage(
                ResourceManagerHelper.GetTranslation(
                 "RaceManagerPage_67"),
                ResourceManagerHelper.GetTranslation(
                "RaceManagerPage_68"), false, true);
                await MopupService.Instance.PushAsync(popup, true);
                return;
            }
        }

        if (config.RaceMode == Race.RaceMode.Online)
        {
            // Online races reject custom tracks. This uses the selectedTrack field, while the name
            // shown in the confirmation further down comes from a fresh database lookup.
            if (this.selectedTrack.IsCustom)
            {
                var popup = new CustomDialogPage(
                   ResourceManagerHelper.GetTranslation(
                    "General_ERROR"),
                   ResourceManagerHelper.GetTranslation(
                    "RaceManagerBase_11"), false, true);
                await MopupService.Instance.PushAsync(popup, false);
                return;
            }
            // Online mode allows at most one local driver, at least one driver flagged App, and
            // requires a connected player.
            if (race.Drivers.Where(d => !d.IsOnline).Count() > 1)
            {
                var popup = new CustomDialogPage(
                   ResourceManagerHelper.GetTranslation(
                    "General_ERROR"),
                   ResourceManagerHelper.GetTranslation(
                    "RaceManagerBase_17"), false, true);
                await MopupService.Instance.PushAsync(popup, true);
                return;
            }
            if (race.Drivers.Where(d => d.App).Count() == 0)
            {
                var popup = new CustomDialogPage(
                   ResourceManagerHelper.GetTranslation(
                    "General_ERROR"),
                   ResourceManagerHelper.GetTranslation(
                    "RaceManagerBase_18"), false, true);
                await MopupService.Instance.PushAsync(popup, true);
                return;
            }

            if (!PlayerConnectedOnline)
            {
                var popup = new CustomDialogPage(
                   ResourceManagerHelper.GetTranslation(
                    "General_ERROR"),
                   ResourceManagerHelper.GetTranslation(
                    "RaceManagerBase_19"), false, true);
                await MopupService.Instance.PushAsync(popup, true);
                return;
            }

            // This local selectedTrack hides the field of the same name for the rest of the
            // method.
            TrackController trackCTRL = new();

            var selectedTrack = await trackCTRL.GetSelectedTrack();

            if (selectedTrack == null)
            {
                var popup = new CustomDialogPage(
                   ResourceManagerHelper.GetTranslation(
                    "General_ERROR"),
                   ResourceManagerHelper.GetTranslation(
                    "RaceManagerBase_20"), false, true);
                await MopupService.Instance.PushAsync(popup, true);
                return;
            }

            // The dialog text is the translated prompt followed directly by the track name.
            var confirmPopup = new CustomDialogPage(
              ResourceManagerHelper.GetTranslation(
               "RaceManagerBase_15"),
              ResourceManagerHelper.GetTranslation(
               "RaceManagerBase_21") + selectedTrack.Name,
              true, true);
            await MopupService.Instance.PushAsync(confirmPopup, true);

            var resultado = await confirmPopup.PopupClosedTask;



            // Cancelling the confirmation aborts the start with no changes made.
            if (!resultado)
            {
                return;
            }
        }

        // Pursuit needs at least two drivers. One of them is picked at random as the thief:
        // Next(0, n) gives 0 to n-1, so with 3 drivers the index is 0, 1 or 2.
        if (config.RaceMode == Race.RaceMode.Pursuit)
        {
            if (race.Drivers.Count() < 2)
            {
                var popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("RaceManagerPage_27"), false, true);
                await MopupService.Instance.PushAsync(popup, true);
                return;
            }
            else
            {
                try
                {
                    var randomDriver = new Random().Next(0, race.Drivers.Count());
                    race.Drivers[randomDriver].IsThief = true;
                    race.Drivers[randomDriver].Message = ResourceManagerHelper.GetTranslation("RaceConfigDriversPage_6");
                }
                catch (Exception)
                {

                    // Any exception while choosing the thief silently aborts the start, with no
                    // dialog.
                    return;
                }


            }

        }

        // Lap attack also needs at least two drivers. It reuses the same error texts as pursuit.
        if ((race.Drivers.Count() < 2) && (config.RaceMode == Race.RaceMode.LapAttack))
        {
            var popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("RaceManagerPage_27"), false, true);
            await MopupService.Instance.PushAsync(popup, true);
            return;
        }

        var locales = await TextToSpeech.Default.GetLocalesAsync();

        // Obtén el idioma y la región actual del dispositivo
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;

        // Busca el Locale correspondiente al idioma y región actual
        var matchingLocale = false;
        foreach (var localeItem in locales)
        {
            // On Android a locale matches when its language equals either the two- or three-letter
            // ISO code of the current culture, so "spa" and "es" both match Spanish. On other
            // platforms only the first two characters of the locale language are compared, so
            // "es-ES" gives "es".
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // Both branches also require the device culture's two-letter code to equal the app
                // language setting, ignoring case. Since that part does not depend on the locale,
                // a device in Spanish with the app set to English matches nothing and falls
                // through to the fallback.
                if ((localeItem.Language == culture.TwoLetterISOLanguageName || localeItem.Language == culture.ThreeLetterISOLanguageName) && culture.TwoLetterISOLanguageName.ToUpper() == appGlobalSettings.Language.ToUpper())
                {
                    locale = localeItem;
                    matchingLocale = true;
                    break;
                }
            }
            else
            {
                if (localeItem.Language.Substring(0, 2) == culture.TwoLetterISOLanguageName && culture.TwoLetterISOLanguageName.ToUpper() == appGlobalSettings.Language.ToUpper())
                {
                    locale = localeItem;
                    matchingLocale = true;
                    break;
                }
            }
        }
        // With no match, the first available locale is used, or null when the platform reports
        // none.
        if (matchingLocale == false)
        {
            locale = locales.FirstOrDefault();
        }

        InitializeRace();
    }

    /// <summary>
    /// Shows the start lights and begins the countdown. Each tick of a one-second timer advances
    /// semaforoPosi. The race actually starts when the counter reaches randomStart, and the lights
    /// are hidden two ticks after that.
    /// </summary>
    protected void InitializeRace()
    {
        imgSemaforo.Stop();
        // raceStarting stays true during the countdown and is cleared at the same moment
        // raceStarted is set.
        raceStarting = true;
        widgetMaster.EditClose();
        // Run the implementation native of yeelight
        Yeelight.YeelightEvents.OnLightEvent?.Invoke("", Yeelight.YeelightEventsEnum.OnRedLight);

        semaforoPosi = 0;

        // Each driver gets one occuppedLines entry: the car id followed by four empty strings.
        foreach (var item in race.Drivers)
        {
            occuppedLines.Add(
                   new string[]
                   {
                    item.carid,
                    "",
                    "",
                    "",
                    ""
                   }
                );
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {

            gridStart.IsVisible = false;
            btnFinalize.IsVisible = true;
            stackSemaforo.IsVisible = true;
            // Analog races never show the safety car or penalty buttons. Special configurations
            // hide only the penalty button.
            if (!isAnalogic)
            {
                btnSafetyCarStart.IsVisible = config.SafetyCar ? true : false;
                btnSafetyCarEnd.IsVisible = false;
                if (!config.isSpecial)
                {
                    btnPenalty.IsVisible = true;
                }
            }



        });

        if (appGlobalSettings.BackgroundMusic)
        {
            // With background music enabled, its volume is muted for the start.
            AudioService.SetVolume(0);
        }
        // The upper bound is exclusive, so randomStart is 5, 6, 7 or 8, and case 9 below can never
        // start the race.
        var randomStart = new Random().Next(5, 9);
        // The timer keeps running while stackSemaforo is visible. The tick work is queued on the
        // main thread without being awaited, so the visibility check at the end may see the state
        // from before this tick's work.
        Microsoft.Maui.Dispatching.DispatcherExtensions
                           .StartTimer(Microsoft.Maui.Controls.Application.Current.Dispatcher, TimeSpan.FromSeconds(1), () =>
                           {
                               MainThread.InvokeOnMainThreadAsync(
                                   async () =>
                                   {
                                       semaforoPosi += 1;
                                       switch (semaforoPosi)
                                       {
                                           // Tick 1 plays the light animation and tick 4 pauses
                                           // it. Ticks 2 and 3 fall to the default branch, which
                                           // does nothing while the counter is small.
                                           case 1:
                                               imgSemaforo.Play();
                                               break;
                                           case 4:
                                               imgSemaforo.Pause();
                                               break;
                                           case 5:
                                           case 6:
                                           case 7:
                                           case 8:
                                           case 9:
                                               // Example: with randomStart 6, tick 6 turns the
                                               // lights green and starts the race. Tick 9 is
                                               // greater than 8, so it hides the lights, and the
                                               // timer then stops. With randomStart 8, the hide
                                               // happens at tick 11 through the default branch.
                                               if (semaforoPosi == randomStart)

                                               {
                                                   imgSemaforo.Play();
                                                   final = false;
                                                   // Setting raceStarted (with final false) is what
                                                   // lets TimerControl and the pit timers keep running.
                                                   raceStarted = true;
                                                   raceStarting = false;
                                                   if (!isAnalogic)
                                                   {
                                                       // After the start, the safety car button is offered
                                                       // only in laps, quick, time and classification
                                                       // modes, and only when the safety car option is on.
                                                       if ((config.RaceMode == Race.RaceMode.Laps) || (config.RaceMode == Race.RaceMode.Quick) || (config.RaceMode == Race.RaceMode.Time) || (config.RaceMode == Race.RaceMode.Classification))
                                                       {
                                                           if (config.SafetyCar)
                                                           {
                                                               btnSafetyCarStart.IsVisible = true;
                                                           }
                                                       }
                                                       else
                                                       {
                                                           btnSafetyCarStart.IsVisible = false;
                                                       }

                                                       btnSafetyCarEnd.IsVisible = false;

                                                   }
                                                   Yeelight.YeelightEvents.OnLightEvent?.Invoke("", Yeelight.YeelightEventsEnum.OnGreenLight);


                                                   // Phantom cars are not configured in online races.
                                                   if (config.RaceMode != Race.RaceMode.Online)
                                                   {
                                                       await PhantomManage();
                                                   }

                                                   await MadnessManage();

                                                   WeatherManagement();

                                                   // Time, Formula E and classification modes run their
                                                   // clock through RaceTimerManager. Every other mode
                                                   // uses TimerControl.
                                                   if ((config.RaceMode == Race.RaceMode.Time) ||
                                                        (config.RaceMode == Race.RaceMode.FormulaE) ||
                                                        (config.RaceMode == Race.RaceMode.Classification))
                                                   {
                                                       RaceTimerManager();
                                                   }
                                                   else
                                                   {
                                                       TimerControl();
                                                   }

                                               }
                                               if (semaforoPosi > (randomStart + 2))
                                               {
                                                   stackSemaforo.IsVisible = false;
                                                   // Hiding the lights also sends a message asking any
                                                   // subscriber to hide the system navigation bar.
                                                   MessagingCenter.Send<Object>(this, "HideOsNavigationBar");
                                               }
                                               break;
                                           default:
                                               if (semaforoPosi > (randomStart + 2))
                                               {
                                                   stackSemaforo.IsVisible = false;
                                                   MessagingCenter.Send<Object>(this, "HideOsNavigationBar");
                                               }
                                               break;
                                       }
                                   });



                               if (stackSemaforo.IsVisible)
                               {
                                   return true;
                               }
                               return false;
                           });
    }

    /// <summary>
    /// Prepares phantom drivers when the race starts. Phantoms with no selected profile lose their
    /// phantom flag. The rest get their starting laps, optional auto mode and a brake setting
    /// derived from the profile speed.
    /// </summary>
    protected async Task PhantomManage()
    {

        foreach (var item in race.Drivers)
        {
            if (item.SelectedPhantom == null)
            {
                // Clearing Phantom here means every driver reaching the second loop has a
                // SelectedPhantom.
                item.Phantom = false;
            }
            if (item.Phantom && (!item.PhantomSafetyCar))
            {
                // The head start is capped one lap short of the race length. For example, with 10
                // race laps and 12 starting laps, the phantom starts on lap 9.
                if (config.PhantomStartingLaps >= config.Laps)
                {
                    item.Laps = config.Laps - 1;
                }
                else
                {
                    item.Laps = config.PhantomStartingLaps;
                }

                if (appGlobalSettings.PhantomAuto)
                {
                    await BluetoothManager.WriteCarSetting(item, "AUTO", "1");
                }

                if (!item.PhantomSafetyCar)
                {
                    // The brake value is the negated gap to 100, so a phantom speed of 70 sends
                    // "-30" and a speed of 100 sends "0".
                    var freno = ((100 - Convert.ToInt32(item.SelectedPhantom.speed)) * -1).ToString();
                    await BluetoothManager.WriteCarSetting(item, "FRENO", freno);
                }

            }



        }

        // The same FRENO value is written a second time to every remaining phantom that is not a
        // safety car, walking the list in reverse order.
        foreach (var item in race.Drivers.Where(d => d.Phantom).Reverse())
        {
            if (!item.PhantomSafetyCar)
            {
                var freno = ((100 - Convert.ToInt32(item.SelectedPhantom.speed)) * -1).ToString();
                await BluetoothManager.WriteCarSetting(item, "FRENO", freno);
            }
        }
    }

    protected async Task ClassicManage()
    {
        _ = config.RaceMode;
    }

    /// <summary>
    /// Only the madness race mode switches lanes. In other modes this does nothing.
    /// </summary>
    protected async Task MadnessManage()
    {
        if (config.RaceMode == Race.RaceMode.Maddness)
        {
            MadnessChangeLineManager();
        }
    }

    /// <summary>
    /// Handles yellow flag messages when the option is on. "&amp;APAGADO &lt;car&gt;" with no flag
    /// active stops every car and records that car. "&amp;PRESENTO &lt;car&gt;" for the same car
    /// releases all cars. Messages for other cars are ignored while a flag is active.
    /// </summary>
    protected void YellowFlagManage(string msg)
    {
        if (config.YellowFlag)
        {
            var carID = "";

            if ((msg.Contains("&APAGADO")) && (IsYellowFlag == false))
            {
                // The car id is what remains after removing the prefix and the CRLF, so "&APAGADO
                // 3\r\n" gives "3".
                carID = msg.Replace("&APAGADO ", "").Replace("\r\n", "");
                AudioService.PlayAudioFile("yellowflag");
                foreach (var driver in race.Drivers)
                {
                    // Each STOP write is started on the thread pool and not awaited, so the cars
                    // are written in parallel in no set order, and IsYellowFlag is set before the
                    // writes finish.
                    _ = Task.Run(async () =>
                        {
                            await BluetoothManager.WriteCarSetting(driver, "STOP", "");
                        }
                    );
                }
                IsYellowFlag = true;
                YellowFlagCar = carID;
            }
            else
            if ((msg.Contains("&PRESENTO")) && ((msg.Replace("&PRESENTO ", "").Replace("\r\n", "")) == YellowFlagCar) && (IsYellowFlag))
            {
                foreach (var driver in race.Drivers)
                {
                    _ = Task.Run(async () =>
                    {
                        await BluetoothManager.WriteCarSetting(driver, "LIBRE", "");
                    }
                    );
                }
                IsYellowFlag = false;
                YellowFlagCar = string.Empty;
            }
        }
    }

    /// <summary>
    /// Adds one second to the race clock on each tick while the race is running and not finished. A
    /// pause keeps the timer alive without counting. Once final is set or raceStarted is cleared,
    /// the timer returns false and stops.
    /// </summary>
    protected void TimerControl()
    {
        Microsoft.Maui.Dispatching.DispatcherExtensions
                        .StartTimer(Microsoft.Maui.Controls.Application.Current.Dispatcher, TimeSpan.FromSeconds(1), () =>
                        {
                            try
                            {
                                if ((final == false) && (raceStarted == true))
                                {
                                    if (racePaused == false)
                                    {
                                        race.RaceTimer = race.RaceTimer.AddSeconds(1);
                                        widgetMaster.Update(WidgetType.CurrentTime);
                                    }
                                    return true;
                                }
                                return false;



                            }
                            catch (Exception e)
                            {
                                var st = new System.Diagnostics.StackTrace(e, true);
                                var frame = st.GetFrame(0);
                                var line = frame.GetFileLineNumber();
                                // An exception returns true, so one failed tick does not stop the
                                // clock.
                                return true;
                            }
                        });
    }

    /// <summary>
    /// Starts two timers for a car entering the pit: a 100 ms one that updates the displayed pit
    /// time and a one-second one that runs the pit logic. Each stops when its method returns false.
    /// </summary>
    public void AddCarPitManager(string carID)
    {
        Microsoft.Maui.Dispatching.DispatcherExtensions
                        .StartTimer(Microsoft.Maui.Controls.Application.Current.Dispatcher,
                            TimeSpan.FromMilliseconds(100), () =>
                            {
                                return DisplayTimeInPit(carID);
                            });

        Microsoft.Maui.Dispatching.DispatcherExtensions
                        .StartTimer(Microsoft.Maui.Controls.Application.Current.Dispatcher, TimeSpan.FromSeconds(1), () =>
                        {
                            return ControlCarPit(carID);

                        });
    }
    /// <summary>
    /// Adds 0.1 on each 100 ms tick, so TimePitShow roughly tracks seconds spent in the pit. It
    /// stops counting as soon as the car leaves PitList, Box is cleared or the race is no longer
    /// started.
    /// </summary>
    public bool DisplayTimeInPit(string carID)
    {
        var driver = race.Drivers.Where(d => d.carid == carID).First();
        if (PitList.Contains(carID) && driver.Box && raceStarted)
        {
            driver.TimePitShow += 0.1;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Writes the REDU and FRENO car settings for the driver, then clears PitPrepared so the driver
    /// is no longer marked as prepared for a pit exit.
    /// </summary>
    public void SetPitExitSpeedTyres(Drivers d)
    {
        WriteCarREDUVariables(d);
        WriteCarFRENOVariables(d);
        d.PitPrepared = false;
    }

}
