/*
 * Scores lap crossings for two special race modes. In the hunting mode every driver races to a lap
 * count and each car's speed is rebalanced by its position. In the pursuit mode one thief driver
 * gets a head start and the others chase it. Both methods read shared state set before they run:
 * the car id in coche, the partial time text in tiempo and the lane in pista. They either record a
 * first crossing or, after a minimum lap time, score a lap, re-rank ListData and update the
 * occupied-lanes table. They then decide whether the race is final, and on the main thread refresh
 * the lap counter and, once final, save per-car totals in the background.
 */
using CommunityToolkit.Maui.Views;
using Newtonsoft.Json;
using Evvilio.Clases;
using Evvilio.Clases.Yeelight;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Platform.Services;
using Evvilio.Services;
using Evvilio.Utils;
using Evvilio.Views;
using SyneDex.Entities;

namespace Evvilio.ViewModels
{
    public partial class RaceManagerViewModel : RaceManagerBase
    {
        /// <summary>
        /// Handles one crossing in hunting mode and does nothing unless a driver whose carid equals
        /// coche exists and tiempo holds text. It is async void, so callers cannot await it. The
        /// outer catch swallows every exception, so a failed parse or an empty msg ends the call
        /// silently with whatever state was already changed.
        /// </summary>
        public async void HuntingGameMode(string msg)
        {
            try
            {
                if ((race.Drivers.Where(d => d.carid == coche).Count() > 0) && !string.IsNullOrEmpty(tiempo))
                {
                    // CarIndex is the position in race.Drivers of the first driver with that car
                    // id, and every later update goes through it.
                    int CarIndex = race.Drivers.IndexOf(race.Drivers.Where(d => d.carid == coche).First());
                    // Only the first character of msg is used. It completes the time text gathered
                    // in tiempo, and tiempo keeps it, so the occupied-lanes entry later stores the
                    // full text.
                    var lastChar = msg.Substring(0, 1);
                    tiempo += lastChar;
                    // The es-ES culture reads a comma as the decimal separator, so "83,4" parses
                    // to 83.4 seconds rather than failing or giving 834.
                    double time_out = double.Parse(tiempo, System.Globalization.CultureInfo.CreateSpecificCulture("es-ES"));

                    // checkPhantom runs before the final check, so it runs for every matched
                    // crossing, even after the race has ended.
                    await checkPhantom(race.Drivers[CarIndex]);

                    if (final == false)
                    {
                        // A driver who already has the full lap count is ignored, so crossings
                        // after finishing add no laps.
                        if (race.Drivers[CarIndex].Laps >= config.Laps)
                        {
                            return;
                        }
                        // A LastLap of 0 means no crossing has been stored yet. That case skips
                        // scoring and stores the lap start instead.
                        if (race.Drivers[CarIndex].LastLap != 0)
                        {
                            // Once a lap start exists, readings on lane "I" are dropped. In this
                            // mode the first crossing is not filtered by lane.
                            if ((pista == "I"))
                            {
                                return;
                            }
                            // Laps shorter than LapMinimalTime are ignored without touching
                            // LastLap, and the method reaches the return below. Example: LastLap
                            // 50.0, time_out 52.5 and a minimum of 3 gives an ignored reading; a
                            // reading at 54.0 counts as a 4.0 s lap.
                            if (time_out - race.Drivers[CarIndex].LastLap >= appGlobalSettings.LapMinimalTime)
                            {
                                if (race.Drivers[CarIndex].SelectedCar.Sound != (int)SCarsVoice.ALONSO)
                                    AudioService.PlayAudioFile(CarSoundUtil.ParseSound(race.Drivers[CarIndex].SelectedCar.Sound));
                                race.Drivers[CarIndex].Laps++;
                                race.Drivers[CarIndex].LapsShow = race.Drivers[CarIndex].Laps.ToString();
                                race.Drivers[CarIndex].AllLapsTimes += time_out - race.Drivers[CarIndex].LastLap;
                                race.Drivers[CarIndex].LastLapShow = time_out - race.Drivers[CarIndex].LastLap;
                                race.Drivers[CarIndex].LastLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[CarIndex].LastLapShow);
                                // Each lap record stores its 1-based number, its duration and
                                // whether it was taken on lane "O", kept as Box.
                                race.Drivers[CarIndex].LapsTime.Add(new Lap
                                {
                                    Index = race.Drivers[CarIndex].Laps,
                                    Time = time_out - race.Drivers[CarIndex].LastLap,
                                    Box = (pista == "O" ? true : false)
                                });
                                // Speed is the track length divided by 100, over the lap seconds.
                                // It is skipped when no track is selected or its length is zero.
                                if (selectedTrack != null && selectedTrack.Lenght != 0)
                                {
                                    race.Drivers[CarIndex].Speed = (selectedTrack.Lenght / 100) / race.Drivers[CarIndex].LastLapShow;
                                }
                                // A BestLap of 0 means unset, so the first scored lap always
                                // becomes the driver's best.
                                if (race.Drivers[CarIndex].BestLap == 0)
                                {
                                    race.Drivers[CarIndex].BestLap = time_out - race.Drivers[CarIndex].LastLap;
                                    race.Drivers[CarIndex].BestLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[CarIndex].BestLap);
                                }
                                else
                                {
                                    if (time_out - race.Drivers[CarIndex].LastLap < race.Drivers[CarIndex].BestLap)
                                    {
                                        race.Drivers[CarIndex].BestLap = time_out - race.Drivers[CarIndex].LastLap;
                                        race.Drivers[CarIndex].BestLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[CarIndex].BestLap);
                                    }
                                }
                                // The race-wide record must start above any real lap for the first
                                // lap to register. A new record adds a FastestLap event, refreshes
                                // its widget and may be announced.
                                if ((time_out - race.Drivers[CarIndex].LastLap) < race.FastestLap)
                                {
                                    race.FastestLap = time_out - race.Drivers[CarIndex].LastLap;
                                    race.FastestLapShow = race.FastestLap;
                                    race.FastestLapShowFormatted = DateUtils.DateFromDouble(race.FastestLap);
                                    race.Events.Add(new RaceEvent { Date = race.RaceTimer, Type = raceEventType.FastestLap, Driver = race.Drivers[CarIndex].Name });
                                    widgetMaster.Update(WidgetType.BestLap);
                                    if (appGlobalSettings.SoundVueltaRapida)
                                    {
                                        Text2Speech(string.Format(ResourceManagerHelper.GetTranslation("RaceManagerViewModel_5"), race.Drivers[CarIndex].Name));
                                    }
                                }
                                // The new lap start is stored only after every delta above has
                                // been taken from the old LastLap. Moving this earlier would make
                                // each lap time zero.
                                race.Drivers[CarIndex].LastLap = time_out;
                                race.Drivers[CarIndex].lastlapTimeSpan = DateTime.UtcNow.Ticks;
                                // The ranking puts more laps first, then the earlier wall-clock
                                // crossing. Example: A and B both on 5 laps, with A crossing
                                // first, gives A Index 1. The ranking is taken over ListData, not
                                // race.Drivers.
                                var orderedList = ListData.OrderByDescending(d => d.Laps).ThenBy(v => v.lastlapTimeSpan).ToList();


                                int i = 0;
                                object syncObject = true;
                                int cocheFinalizadoCount = 0;
                                // Positions are assigned 1..n in ranked order while counting
                                // drivers that have finished.
                                foreach (Drivers d in orderedList)
                                {
                                    lock (syncObject)
                                    {
                                        d.Index = i + 1;
                                        i++;

                                        // A driver counts as finished on reaching exactly the lap
                                        // count or when flagged PhantomSafetyCar.
                                        if (d.Laps == config.Laps || d.PhantomSafetyCar)
                                            cocheFinalizadoCount++;
                                    }
                                }
                                // The data source is refreshed after the Index values change, so
                                // the displayed order follows the new ranking.
                                idj.DataSource.Refresh();

                                // occuppedLines entries are string arrays keyed by car id in slot
                                // 0. The first match gets the lane, the full time text, the new
                                // position and the lap count in slots 1 to 4. No matching entry
                                // means no update.
                                var occupedLine = occuppedLines.Where(d => d[0] == race.Drivers[CarIndex].carid);
                                if (occupedLine.Count() > 0)
                                {
                                    occupedLine.First()[1] = pista;
                                    occupedLine.First()[2] = tiempo;
                                    occupedLine.First()[3] = race.Drivers[CarIndex].Index.ToString();
                                    occupedLine.First()[4] = race.Drivers[CarIndex].Laps.ToString();
                                }

                                // Phantom cars get a lane change only with IACross on and a race
                                // mode other than Classic.
                                if (race.Drivers[CarIndex].Phantom && config.IACross && config.RaceMode != Race.RaceMode.Classic)
                                {
                                    await PhantomChangeLineManager(race.Drivers[CarIndex]);
                                }

                                // The interval depends on field size: 2 drivers give 30, 4 give
                                // 10, and any other count (1, 3 or 5 and up) gives 5.
                                var interval = 0;

                                if (orderedList.Count() > 1 && orderedList.Count() < 3)
                                    interval = 30;
                                else if (orderedList.Count() > 3 && orderedList.Count() < 5)
                                    interval = 10;
                                else
                                    interval = 5;

                                // error equals interval × (count − Index), so the leader is slowed
                                // most and the last car gets 100. Example with 4 drivers and
                                // interval 10: Index 1 gives error 30 and currentSpeed 70, Index 3
                                // gives 90, and Index 4 gives 100.
                                var error = (orderedList.Count() * interval) - interval * race.Drivers[CarIndex].Index;
                                race.Drivers[CarIndex].currentSpeed = 100 - error;

                                // Junior and phantom cars do not get the rebalanced values
                                // written.
                                if (!race.Drivers[CarIndex].Junior && !race.Drivers[CarIndex].Phantom)
                                    await WriteCarREDUVariables(race.Drivers[CarIndex]);

                                // A winner is flagged only when the car that just crossed ranks
                                // first with exactly the lap count.
                                if (race.Drivers[CarIndex].Index == 1 && race.Drivers[CarIndex].Laps == config.Laps)
                                {
                                    YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnWin);
                                    race.Drivers[CarIndex].Winner = true;
                                    race.Events.Add(new RaceEvent { Date = race.RaceTimer, Type = raceEventType.Winner, Driver = race.Drivers[CarIndex].Name });
                                    if (appGlobalSettings.SoundGanador)
                                    {

                                        Text2Speech($"{race.Drivers[CarIndex].Name} {ResourceManagerHelper.GetTranslation("RaceManagerViewModel_0")}");
                                    }

                                    // With FinalizeSelectionMode 1, a winner ends the race at
                                    // once, because the finished count is raised to the number of
                                    // all drivers.
                                    if (appGlobalSettings.FinalizeSelectionMode == 1)
                                    {
                                        cocheFinalizadoCount = race.Drivers.Count();
                                    }
                                }

                                // The race ends once the finished count reaches the number of
                                // non-disqualified drivers. Example: 4 drivers, 1 disqualified and
                                // 3 finished ends it.
                                if (cocheFinalizadoCount >= race.Drivers.Where(d => !d.Descalificado).Count())
                                {
                                    List<DriverResult> driverResult = new List<DriverResult>();
                                    foreach (Drivers d in race.Drivers)
                                    {

                                        var dtp = new DriverResult();
                                        dtp.Name = d.Name;
                                        dtp.CarName = d.SelectedCar.Nombre;
                                        dtp.BestLap = d.BestLap;
                                        dtp.BestLap = d.BestLap;
                                        dtp.Position = d.Index;
                                        driverResult.Add(dtp);

                                        // Guest drivers (Invitado) get no fastest-lap record.
                                        if (!d.Invitado)
                                            await InsertFastestLap(d);
                                        if (d.Phantom)
                                        {
                                            // Each phantom car is sent AUTO 0 when PhantomAuto is
                                            // on, and FRENO 100.
                                            if (appGlobalSettings.PhantomAuto) await BluetoothManager.Write(d.carid, "AUTO", "0");
                                            await BluetoothManager.Write(d.carid, "FRENO", "100");
                                        }
                                    }

                                    race.SafetyCarDeployed = false;

                                    try
                                    {
                                        // Stats are stored for non-guest drivers; app drivers are
                                        // stored only when they have an AppID. Any failure is
                                        // ignored so the race still ends below.
                                        var controller = new DriverStatsController();
                                        foreach (var drv in race.Drivers)
                                        {
                                            if (!drv.Invitado)
                                            {
                                                if (!drv.App)
                                                    await controller.Insert(new DriverStatsDB { DriverID = drv.ID, Position = drv.Index, Stops = drv.Stops, Laps = drv.Laps });
                                                else if (!string.IsNullOrEmpty(drv.AppID))
                                                    await controller.Insert(new DriverStatsDB { DriverID = drv.ID, Position = drv.Index, Stops = drv.Stops, Laps = drv.Laps });
                                            }
                                        }
                                    }
                                    catch (Exception) { }


                                    // Setting final makes later calls skip all scoring, because
                                    // the check near the top fails.
                                    final = true;
                                    raceStarted = false;

                                }
                                else
                                {
                                    // The race continues, but a phantom car that has done its laps
                                    // is stopped on its own.
                                    if (race.Drivers[CarIndex].Laps == config.Laps && race.Drivers[CarIndex].Phantom)
                                    {
                                        if (appGlobalSettings.PhantomAuto) await BluetoothManager.WriteCarSetting(race.Drivers[CarIndex], "AUTO", "0");
                                        await BluetoothManager.WriteCarSetting(race.Drivers[CarIndex], "FRENO", "100");
                                    }
                                }

                                // The UI work is posted to the main thread. The lambda reads final
                                // and the driver fields when it runs, not when it is posted.
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    // The last-lap call-out fires only when the race is not final,
                                    // the mode is neither Time nor Classification, and the leader
                                    // has just completed lap config.Laps − 1. Example: in a 10-lap
                                    // race, the leader finishing lap 9.
                                    if (final == false &&
                                    config.RaceMode != Race.RaceMode.Time &&
                                    final == false &&
                                    config.RaceMode != Race.RaceMode.Classification &&
                                    race.Drivers[CarIndex].Index == 1 &&
                                    race.Drivers[CarIndex].Laps == config.Laps - 1
                                    && appGlobalSettings.SoundUltimaVuelta
                                    )
                                    {
                                        Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerViewModel_3"));
                                    }
                                    // The counter shows the leader's laps over the target, for
                                    // example "9/10".
                                    txtVueltas.Text = $"{orderedList[0].Laps.ToString()}/{config.Laps.ToString()}";
                                    widgetMaster.Update(WidgetType.CurrentLap);

                                    // Once final, the buttons switch to the finished layout and
                                    // car totals are saved off the UI thread.
                                    if (final)
                                    {
                                        btnRestart.IsVisible = true;
                                        btnFinalize.IsVisible = false;
                                        btnResult.IsVisible = true;

                                        Task.Run(async () =>
                                        {
                                            var carController = new CarController();
                                            foreach (Drivers d in race.Drivers)
                                            {
                                                CarDB c = await carController.Get(d.SelectedCar.ID);
                                                // Victory and VictorySpecial each rise by one for a
                                                // driver flagged Winner.
                                                c.Victory = d.Winner ? c.Victory + 1 : c.Victory;
                                                c.VictorySpecial = d.Winner ? c.VictorySpecial + 1 : c.VictorySpecial;
                                                c.Stops += d.Stops;
                                                if (selectedTrack != null)
                                                {
                                                    // Distance adds length × laps / 100000. Example:
                                                    // length 2000 and 50 laps add 1.
                                                    c.KilometrosRecorridos = c.KilometrosRecorridos + (selectedTrack.Lenght * d.Laps) / 100000;
                                                }
                                                await carController.Update(c);

                                            }
                                            // Statistics are sent after every car record has been
                                            // updated.
                                            await SendStatistics();
                                        });
                                    }
                                });
                            }

                            return;
                        }
                        // The first crossing becomes the lap start. No lap is counted, and the
                        // first-lap light event fires.
                        race.Drivers[CarIndex].LastLap = time_out;
                        race.Drivers[CarIndex].lastlapTimeSpan = DateTime.UtcNow.Ticks;
                        YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnFirstLap);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Handles one crossing in pursuit mode, sharing the parsing, lap scoring and ranking of
        /// the hunting mode. The race end is decided by the thief's laps instead of a finished
        /// count. Exceptions are swallowed the same way.
        /// </summary>
        public async void PursuitGameMode(string msg)
        {
            try
            {
                if ((race.Drivers.Where(d => d.carid == coche).Count() > 0) && !string.IsNullOrEmpty(tiempo))
                {
                    int CarIndex = race.Drivers.IndexOf(race.Drivers.Where(d => d.carid == coche).First());
                    var lastChar = msg.Substring(0, 1);
                    tiempo += lastChar;
                    double time_out = double.Parse(tiempo, System.Globalization.CultureInfo.CreateSpecificCulture("es-ES"));

                    await checkPhantom(race.Drivers[CarIndex]);

                    if (final == false)
                    {
                        // Until the thief has three laps, crossings by other drivers are ignored
                        // entirely, including their first crossing, so pursuers' lap clocks start
                        // only then. With no thief, First throws and the catch ends the call.
                        if (!race.Drivers[CarIndex].IsThief && race.Drivers.Where(d => d.IsThief == true).First().Laps < 3)
                        {
                            return;
                        }
                        // There is no lap-count cap here, so a driver keeps scoring laps until
                        // final is set.
                        if (race.Drivers[CarIndex].LastLap != 0)
                        {
                            if ((pista == "I"))
                            {
                                return;
                            }
                            // Laps under LapMinimalTime change nothing and fall through to the end
                            // of the method.
                            if (time_out - race.Drivers[CarIndex].LastLap >= appGlobalSettings.LapMinimalTime)
                            {
                                if (race.Drivers[CarIndex].SelectedCar.Sound != (int)SCarsVoice.ALONSO)
                                    AudioService.PlayAudioFile(CarSoundUtil.ParseSound(race.Drivers[CarIndex].SelectedCar.Sound));
                                race.Drivers[CarIndex].Laps++;
                                race.Drivers[CarIndex].LapsShow = race.Drivers[CarIndex].Laps.ToString();
                                race.Drivers[CarIndex].AllLapsTimes += time_out - race.Drivers[CarIndex].LastLap;
                                race.Drivers[CarIndex].LastLapShow = time_out - race.Drivers[CarIndex].LastLap;
                                race.Drivers[CarIndex].LastLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[CarIndex].LastLapShow);
                                // Unlike hunting mode, no Box flag is recorded.
                                race.Drivers[CarIndex].LapsTime.Add(new Lap
                                {
                                    Index = race.Drivers[CarIndex].Laps,
                                    Time = time_out - race.Drivers[CarIndex].LastLap
                                });
                                if (selectedTrack != null && selectedTrack.Lenght != 0)
                                {
                                    race.Drivers[CarIndex].Speed = (selectedTrack.Lenght / 100) / race.Drivers[CarIndex].LastLapShow;
                                }
                                if (race.Drivers[CarIndex].BestLap == 0)
                                {
                                    race.Drivers[CarIndex].BestLap = time_out - race.Drivers[CarIndex].LastLap;
                                    race.Drivers[CarIndex].BestLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[CarIndex].BestLap);
                                }
                                else
                                {
                                    if (time_out - race.Drivers[CarIndex].LastLap < race.Drivers[CarIndex].BestLap)
                                    {
                                        race.Drivers[CarIndex].BestLap = time_out - race.Drivers[CarIndex].LastLap;
                                        race.Drivers[CarIndex].BestLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[CarIndex].BestLap);
                                    }
                                }
                                if ((time_out - race.Drivers[CarIndex].LastLap) < race.FastestLap)
                                {
                                    race.FastestLap = time_out - race.Drivers[CarIndex].LastLap;
                                    race.FastestLapShow = race.FastestLap;
                                    race.FastestLapShowFormatted = DateUtils.DateFromDouble(race.FastestLap);
                                    race.Events.Add(new RaceEvent { Date = race.RaceTimer, Type = raceEventType.FastestLap, Driver = race.Drivers[CarIndex].Name });
                                    widgetMaster.Update(WidgetType.BestLap);
                                    if (appGlobalSettings.SoundVueltaRapida)
                                    {
                                        Text2Speech(string.Format(ResourceManagerHelper.GetTranslation("RaceManagerViewModel_5"), race.Drivers[CarIndex].Name));
                                    }
                                }
                                race.Drivers[CarIndex].LastLap = time_out;
                                race.Drivers[CarIndex].lastlapTimeSpan = DateTime.UtcNow.Ticks;
                                // The ranking follows the same rule: more laps first, then the
                                // earlier crossing.
                                var orderedList = ListData.OrderByDescending(d => d.Laps).ThenBy(v => v.lastlapTimeSpan).ToList();

                                // No finished count is kept here; only the thief rules below end
                                // the race.
                                int i = 0;
                                object syncObject = true;
                                foreach (Drivers d in orderedList)
                                {
                                    lock (syncObject)
                                    {
                                        d.Index = i + 1;
                                        i++;
                                    }
                                }
                                idj.DataSource.Refresh();

                                var occupedLine = occuppedLines.Where(d => d[0] == race.Drivers[CarIndex].carid);
                                if (occupedLine.Count() > 0)
                                {
                                    occupedLine.First()[1] = pista;
                                    occupedLine.First()[2] = tiempo;
                                    occupedLine.First()[3] = race.Drivers[CarIndex].Index.ToString();
                                    occupedLine.First()[4] = race.Drivers[CarIndex].Laps.ToString();
                                }

                                if (race.Drivers[CarIndex].Phantom && config.IACross && config.RaceMode != Race.RaceMode.Classic)
                                {
                                    await PhantomChangeLineManager(race.Drivers[CarIndex]);
                                }

                                // The thief's laps drive the flow: lap 2 warns the pursuers, lap 3
                                // releases them, and config.Laps ends the race. If config.Laps is
                                // 2 or 3, a milestone and the ending branch run on the same
                                // crossing.
                                if (race.Drivers[CarIndex].IsThief)
                                {
                                    if (race.Drivers[CarIndex].Laps == 3)
                                    {
                                        foreach (Drivers d in race.Drivers.Where(d => !d.IsThief))
                                            d.Message = ResourceManagerHelper.GetTranslation("RacePursuitViewModel_02", false);
                                        if (appGlobalSettings.SoundEspeciales)
                                        {
                                            AudioService.PlayAudioFile("police");
                                            Text2Speech(ResourceManagerHelper.GetTranslation("RacePursuitViewModel_02"));
                                        }
                                        // PerseguidoresReady is set when the thief completes lap
                                        // 3, the same point from which pursuer crossings start
                                        // counting.
                                        config.PerseguidoresReady = true;
                                        
                                    }

                                    if (race.Drivers[CarIndex].Laps == 2)
                                    {
                                        foreach (Drivers d in race.Drivers.Where(d => !d.IsThief))
                                            d.Message = ResourceManagerHelper.GetTranslation("RacePursuitViewModel_03", false);
                                        if (appGlobalSettings.SoundEspeciales)
                                        {
                                            Text2Speech(ResourceManagerHelper.GetTranslation("RacePursuitViewModel_03"));
                                        }                                        
                                    }

                                    // The thief reaching the lap count ends the race, with the
                                    // thief and pursuers getting different messages.
                                    if (race.Drivers[CarIndex].Laps == config.Laps)
                                    {
                                        foreach (Drivers d in race.Drivers)
                                        {
                                            if (d.IsThief)
                                                d.Message = ResourceManagerHelper.GetTranslation("RacePursuitViewModel_04", false);
                                            else
                                                d.Message = ResourceManagerHelper.GetTranslation("RacePursuitViewModel_05", false);
                                            if (d.Phantom)
                                            {
                                                // Phantom cars are sent AUTO 0 when PhantomAuto is
                                                // on, then FRENO 100.
                                                if (appGlobalSettings.PhantomAuto) await BluetoothManager.WriteCarSetting(d, "AUTO", "0");
                                                await BluetoothManager.WriteCarSetting(d, "FRENO", "100");
                                            }
                                        }

                                        final = true;
                                        raceStarted = false;
                                        // Music volume becomes MusicVolume / 10 when background
                                        // music is on. Example: a setting of 7 gives 0.7.
                                        if (appGlobalSettings.BackgroundMusic)
                                            AudioService.SetVolume((float)appGlobalSettings.MusicVolume / 10);
                                        if (appGlobalSettings.SoundEspeciales)
                                        {
                                            Text2Speech(ResourceManagerHelper.GetTranslation("RacePursuitViewModel_06"));
                                        }
                                    }
                                    // Only thief crossings refresh the lap counter; pursuer
                                    // crossings leave it as it was.
                                    MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        txtVueltas.Text = $"{orderedList[0].Laps.ToString()}/{config.Laps.ToString()}";
                                        widgetMaster.Update(WidgetType.CurrentLap);
                                    });
                                }
                                else
                                {
                                    // A pursuer wins by having more laps than the thief. Example:
                                    // with the thief on 5 laps, a pursuer completing its 6th ends
                                    // the race.
                                    var thief = race.Drivers.Where(d => d.IsThief).First();
                                    if (race.Drivers[CarIndex].Laps > thief.Laps)
                                    {
                                        foreach (Drivers d in race.Drivers)
                                        {
                                            if (d.IsThief)
                                            {
                                                d.Message = ResourceManagerHelper.GetTranslation("RacePursuitViewModel_07", false);
                                            }
                                            else
                                            {
                                                d.Message = ResourceManagerHelper.GetTranslation("RacePursuitViewModel_08", false);
                                                // A Winner event is added for every pursuer, not
                                                // only the one that overtook. The Winner flag itself
                                                // is not set in this method.
                                                race.Events.Add(new RaceEvent { Date = race.RaceTimer, Type = raceEventType.Winner, Driver = d.Name });
                                            }                                            
                                            if (d.Phantom)
                                            {
                                                if (appGlobalSettings.PhantomAuto) await BluetoothManager.WriteCarSetting(d, "AUTO", "0");
                                                await BluetoothManager.WriteCarSetting(d, "FRENO", "100");
                                            }
                                        }
                                        final = true;
                                        raceStarted = false;
                                        if (appGlobalSettings.BackgroundMusic)
                                            AudioService.SetVolume((float)appGlobalSettings.MusicVolume / 10);
                                        
                                        if (appGlobalSettings.SoundEspeciales)
                                        {
                                            Text2Speech(string.Format(ResourceManagerHelper.GetTranslation("RacePursuitViewModel_09"), race.Drivers[CarIndex].Name));
                                        }
                                    }
                                }
                                // This runs after both branches. When final, car totals are saved
                                // in the background, and the victory counters use whatever Winner
                                // values the drivers already hold.
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    if (final)
                                    {                                            
                                        Task.Run(async () =>
                                        {
                                            var carController = new CarController();
                                            foreach (Drivers d in race.Drivers)
                                            {
                                                CarDB c = await carController.Get(d.SelectedCar.ID);
                                                c.Victory = d.Winner ? c.Victory + 1 : c.Victory;
                                                c.VictorySpecial = d.Winner ? c.VictorySpecial + 1 : c.VictorySpecial;
                                                c.Stops += d.Stops;
                                                if (selectedTrack != null)
                                                {
                                                    c.KilometrosRecorridos = c.KilometrosRecorridos + (selectedTrack.Lenght * d.Laps) / 100000;
                                                }
                                                await carController.Update(c);
                                            }
                                            await SendStatistics();
                                        });
                                    }
                                });
                                // The method returns after a scored lap whether or not the race
                                // ended.
                                return;
                            }
                        }
                        else
                        {
                            // Unlike hunting mode, a first crossing on lane "I" is ignored, so no
                            // lap start is stored.
                            if ((pista == "I"))
                            {
                                return;
                            }
                            // The first accepted crossing becomes the lap start. No lap is
                            // counted, and the first-lap light event fires.
                            race.Drivers[CarIndex].LastLap = time_out;
                            race.Drivers[CarIndex].lastlapTimeSpan = DateTime.UtcNow.Ticks;
                            YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnFirstLap);
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
