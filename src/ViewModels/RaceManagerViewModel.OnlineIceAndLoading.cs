/*
 * Turns timing readings into lap results for two game modes, ends a timed race, loads the grid of
 * assigned cars and stores finished races. Both lap handlers rely on the shared fields coche,
 * pista and tiempo: coche picks the driver, and the message's first character is appended to
 * tiempo, which is then parsed as an absolute time and compared with that driver's LastLap. A
 * driver's first reading only sets LastLap. Later readings add a lap, update best, fastest, speed
 * and order, and in IceGameMode can end the race once enough drivers are done. Ending, by laps or
 * by EndOfTime, sets final, sends FRENO 100 to phantom cars and updates car records and statistics
 * in background tasks that finish with SendStatistics.
 */
using CommunityToolkit.Maui.Alerts;
using Microsoft.Maui.Controls;
using Evvilio.Services;
using SyneDex.Entities;
using System.Diagnostics;
using Evvilio.Models.Database;
using Evvilio.Models;
using Evvilio.Clases;
using Evvilio.Clases.Yeelight;
using static Evvilio.Models.Race;
using Evvilio.Helper;
using CommunityToolkit.Maui.Views;
using Mopups.Services;
using Microsoft.Maui.ApplicationModel;
using System.Timers;
using System.Globalization;
using Microsoft.Maui.Storage;
using Evvilio.Platform.Services;
using Color = Microsoft.Maui.Graphics.Color;
using Evvilio.Utils;

namespace Evvilio.ViewModels
{
    public partial class RaceManagerViewModel : RaceManagerBase
    {
        /// <summary>
        /// Compared with each driver's carid to decide which driver a reading belongs to; these
        /// methods only read it.
        /// </summary>
        string coche;
        /// <summary>
        /// "I" stops a lap from being counted, "O" marks the stored Lap as Box in IceGameMode, and
        /// the value is also copied into occuppedLines.
        /// </summary>
        string pista;
        /// <summary>
        /// Each accepted reading appends the message's first character and stores the result back
        /// here, so the value grows with every matched call; an empty value makes both handlers
        /// ignore the message.
        /// </summary>
        string tiempo;


        /// <summary>
        /// Lap handler that counts laps and updates per-driver and race-wide times but never ends
        /// the race itself. Any exception, such as an empty msg or an unparsable tiempo, is
        /// swallowed and the reading is lost.
        /// </summary>
        public void OnlineGameMode(string msg)
        {
            try
            {
                //monitorize incoming data and calculate lap time
                if (race.Drivers.Where(d => (d.carid == coche)).Count() > 0 && !String.IsNullOrEmpty(tiempo) == true)
                {
                    // The Count check above guarantees First() finds a driver; when several
                    // drivers share the carid, only the first is updated.
                    int Index = race.Drivers.IndexOf(race.Drivers.Where(d => (d.carid == coche)).First());
                    // Substring(0, 1) throws on an empty msg; the outer catch then drops the
                    // reading with no trace.
                    String numero = msg.Substring(0, 1);
                    tiempo = tiempo + numero;
                    // es-ES uses a comma as the decimal separator, so "12345,6" parses as 12345.6.
                    // The parsed value is an absolute time, and lap times are differences between
                    // two such values.
                    double timemilisec = Double.Parse(tiempo, new CultureInfo("es-ES"));

                    // Once final is set, readings still extend tiempo but change no driver data.
                    if (final == false)
                    {

                        // LastLap 0 means no reference time yet, which sends the reading to the
                        // else branch. When it is set, a delta below LapMinimalTime returns before
                        // LastLap changes, so the next reading is still measured from the old
                        // start. Example: LastLap 10000, reading 10800, LapMinimalTime 2000 gives
                        // a delta of 800, and the reading is ignored.
                        if (race.Drivers[Index].LastLap != 0)
                        {
                            //avoid fast laps
                            if (timemilisec - race.Drivers[Index].LastLap < appGlobalSettings.LapMinimalTime)
                                return;

                            // With pista "I" no lap is counted and LastLap stays the same, but the
                            // ordering and display refresh below still run.
                            if (pista != "I")
                            {

                                if (race.Drivers[Index].SelectedCar.Sound != 0)
                                {
                                    AudioService.PlayAudioFile(CarSoundUtil.ParseSound(race.Drivers[Index].SelectedCar.Sound));
                                }

                                // Every value below uses timemilisec - LastLap as this lap's time,
                                // so LastLap must not be overwritten until the end of this block.
                                race.Drivers[Index].Laps++;
                                race.Drivers[Index].LapsShow = race.Drivers[Index].Laps.ToString();
                                race.Drivers[Index].AllLapsTimes = race.Drivers[Index].AllLapsTimes + (timemilisec - race.Drivers[Index].LastLap);
                                race.Drivers[Index].LastLapShow = timemilisec - race.Drivers[Index].LastLap;
                                race.Drivers[Index].LastLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[Index].LastLapShow);

                                race.Drivers[Index].LapsTime.Add(new Lap()
                                {
                                    Index = race.Drivers[Index].Laps,
                                    Time = (timemilisec - race.Drivers[Index].LastLap)
                                });

                                //obtain KM/H
                                if (selectedTrack != null && selectedTrack.Lenght != 0)
                                {
                                    // Speed is track length over 100 divided by the lap time. For
                                    // example, Lenght 2000 and a lap of 5 give 20/5 = 4.
                                    race.Drivers[Index].Speed = (selectedTrack.Lenght / 100) / race.Drivers[Index].LastLapShow;
                                }

                                //obtain bestlap
                                if (race.Drivers[Index].BestLap == 0)
                                {
                                    // BestLap 0 stands for "no lap yet", so the first counted lap
                                    // always becomes the best.
                                    race.Drivers[Index].BestLap = timemilisec - race.Drivers[Index].LastLap;
                                    race.Drivers[Index].BestLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[Index].BestLap);
                                }
                                else if ((timemilisec - race.Drivers[Index].LastLap) < race.Drivers[Index].BestLap)
                                {
                                    race.Drivers[Index].BestLap = timemilisec - race.Drivers[Index].LastLap;
                                    race.Drivers[Index].BestLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[Index].BestLap);
                                }

                                //obtain fastestlap
                                if ((timemilisec - race.Drivers[Index].LastLap) < race.FastestLap)
                                {
                                    // A new race-wide fastest lap is logged as an event stamped
                                    // with the race timer, and the best-lap widget is refreshed.
                                    race.FastestLap = timemilisec - race.Drivers[Index].LastLap;
                                    race.FastestLapShow = race.FastestLap;
                                    race.FastestLapShowFormatted = DateUtils.DateFromDouble(race.FastestLap);
                                    race.Events.Add(new RaceEvent() { Date = race.RaceTimer, Type = raceEventType.FastestLap, Driver = race.Drivers[Index].Name });

                                    widgetMaster.Update(WidgetType.BestLap);


                                    if (appGlobalSettings.SoundVueltaRapida)
                                    {
                                        Text2Speech(String.Format(ResourceManagerHelper.GetTranslation("RaceManagerViewModel_5", true), race.Drivers[Index].Name));
                                    }
                                }


                                // This reading becomes the start of the next lap. The wall-clock
                                // ticks serve IceGameMode as the tie-breaker between drivers on
                                // equal laps.
                                race.Drivers[Index].LastLap = timemilisec;
                                race.Drivers[Index].lastlapTimeSpan = DateTime.UtcNow.Ticks;
                            }

                            // Shortest last lap first. The list is used only for the rivals check
                            // and the lap counter, not for positions.
                            var orderedList = ListData.OrderBy(d => d.LastLapShow).ToList();

                            if (HasRivals && !orderedList.First().IsOnline)
                            {
                                // Fire-and-forget: LoadRivals is queued on the main thread and not
                                // awaited, so this method goes on before rivals are loaded.
                                MainThread.InvokeOnMainThreadAsync(async () => { await LoadRivals(); });
                            }

                            idj.DataSource.Refresh();

                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                // The lap counter shows the highest lap count of any driver
                                // against the configured race length.
                                txtVueltas.Text = String.Format("{0}/{1}", orderedList.Max(d => d.Laps).ToString(), config.Laps.ToString());

                                widgetMaster.Update(WidgetType.CurrentLap);
                            });
                        }
                        else
                        {
                            if (pista != "I")
                            {
                                race.Drivers[Index].LastLap = timemilisec;
                                race.Drivers[Index].lastlapTimeSpan = DateTime.UtcNow.Ticks;
                                YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnFirstLap);
                            }

                        }

                        // Car distance of the reading's driver grows by the lap just counted. For
                        // example, Lenght 2000 on lap 50 adds 2000*50/100000 - 2000*49/100000 =
                        // 1.
                        if (pista != "I" && race.Drivers[Index].Laps > 0)
                        {
                            // Captured before Task.Run so the background task uses this reading's
                            // driver and lap count, even if later readings change Laps first.
                            var lapDriver = race.Drivers[Index];
                            var lapCount = lapDriver.Laps;
                            //update driver stats db only when training off
                            Task.Run(async () =>
                            {
                                var carController = new CarController();

                                // Matches by reference, so the body runs once for each time this
                                // same driver object appears in Drivers.
                                foreach (var item in race.Drivers.Where(d => d == lapDriver))
                                {
                                    var cardb = await carController.Get(item.SelectedCar.ID);

                                    if (selectedTrack != null)
                                    {
                                        cardb.KilometrosRecorridos = cardb.KilometrosRecorridos + (selectedTrack.Lenght * lapCount / 100000) - (selectedTrack.Lenght * (lapCount - 1) / 100000);
                                    }

                                    await carController.Update(cardb);
                                }
                            });
                        }

                    }

                }
            }
            catch (Exception ex)
            {

            }

        }

        /// <summary>
        /// Lap handler for the mode that ranks by laps and can end the race. Being async void, the
        /// caller resumes at the first await and cannot see errors or completion. All exceptions
        /// are swallowed by the outer catch.
        /// </summary>
        public async void IceGameMode(string msg)
        {
            try
            {
                //monitorize incoming data and calculate lap time
                if (race.Drivers.Where(d => (d.carid == coche)).Count() > 0 && !String.IsNullOrEmpty(tiempo) == true)
                {
                    int Index = race.Drivers.IndexOf(race.Drivers.Where(d => (d.carid == coche)).First());
                    String numero = msg.Substring(0, 1);
                    tiempo = tiempo + numero;
                    double timemilisec = Double.Parse(tiempo, new CultureInfo("es-ES"));

                    // Runs for every matched reading, even a first reading, one after the race has
                    // ended, or one later rejected.
                    await checkPhantom(race.Drivers[Index]);

                    if (final == false)
                    {
                        // A driver who already has config.Laps laps gets no more laps counted.
                        if (race.Drivers[Index].Laps >= config.Laps) return;

                        if (race.Drivers[Index].LastLap != 0)
                        {
                            // Unlike OnlineGameMode, pista "I" here skips everything, including
                            // the minimum-time check, ranking and the finish checks.
                            if (pista != "I")
                            {

                                //avoid fast laps
                                if (timemilisec - race.Drivers[Index].LastLap < appGlobalSettings.LapMinimalTime)
                                    return;


                                if (race.Drivers[Index].SelectedCar.Sound != 0)
                                {
                                    AudioService.PlayAudioFile(CarSoundUtil.ParseSound(race.Drivers[Index].SelectedCar.Sound));
                                }

                                race.Drivers[Index].Laps++;
                                race.Drivers[Index].LapsShow = race.Drivers[Index].Laps.ToString();
                                race.Drivers[Index].AllLapsTimes = race.Drivers[Index].AllLapsTimes + (timemilisec - race.Drivers[Index].LastLap);
                                race.Drivers[Index].LastLapShow = (timemilisec - race.Drivers[Index].LastLap);
                                race.Drivers[Index].LastLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[Index].LastLapShow);



                                // The Box flag records whether this lap came with pista "O".
                                race.Drivers[Index].LapsTime.Add(new Lap()
                                {
                                    Index = race.Drivers[Index].Laps,
                                    Time = (timemilisec - race.Drivers[Index].LastLap),
                                    Box = (pista == "O" ? true : false)
                                });

                                //obtain KM/H
                                if (selectedTrack != null && selectedTrack.Lenght != 0)
                                {
                                    race.Drivers[Index].Speed = (selectedTrack.Lenght / 100) / race.Drivers[Index].LastLapShow;
                                }

                                //obtain bestlap
                                if (race.Drivers[Index].BestLap == 0)
                                {
                                    race.Drivers[Index].BestLap = timemilisec - race.Drivers[Index].LastLap;
                                    race.Drivers[Index].BestLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[Index].BestLap);
                                }
                                else if ((timemilisec - race.Drivers[Index].LastLap) < race.Drivers[Index].BestLap)
                                {
                                    race.Drivers[Index].BestLap = timemilisec - race.Drivers[Index].LastLap;
                                    race.Drivers[Index].BestLapShowFormatted = DateUtils.DateFromDouble(race.Drivers[Index].BestLap);
                                }

                                //obtain fastestlap
                                if ((timemilisec - race.Drivers[Index].LastLap) < race.FastestLap)
                                {
                                    race.FastestLap = timemilisec - race.Drivers[Index].LastLap;
                                    race.FastestLapShow = race.FastestLap;
                                    race.FastestLapShowFormatted = DateUtils.DateFromDouble(race.FastestLap);
                                    race.Events.Add(new RaceEvent() { Date = race.RaceTimer, Type = raceEventType.FastestLap, Driver = race.Drivers[Index].Name });

                                    widgetMaster.Update(WidgetType.BestLap);

                                    if (appGlobalSettings.SoundVueltaRapida)
                                    {
                                        Text2Speech(String.Format(ResourceManagerHelper.GetTranslation("RaceManagerViewModel_5", true), race.Drivers[Index].Name));
                                    }

                                }

                                race.Drivers[Index].LastLap = timemilisec;
                                race.Drivers[Index].lastlapTimeSpan = DateTime.UtcNow.Ticks;

                                // Positions go by laps, highest first, with ties going to whoever
                                // reached that count earlier in wall-clock time. Example: A and B
                                // both on 5 laps, A at tick 100 and B at tick 90, gives B position
                                // 1.
                                var orderedList = ListData.OrderByDescending(d => d.Laps).ThenBy(v => v.lastlapTimeSpan).ToList();

                                var i = 0;
                                object temp = true;
                                var cocheFinalizadoCount = 0;
                                foreach (var item in orderedList)
                                {
                                    lock (temp)
                                    {
                                        // Index is rewritten for every driver on each counted lap
                                        // and is 1-based.
                                        item.Index = i + 1;
                                        i++;
                                        // Phantom safety cars count as finished whatever their lap
                                        // count, so they never hold up the end of the race.
                                        if (item.Laps == config.Laps || item.PhantomSafetyCar)
                                        {
                                            cocheFinalizadoCount++;
                                        }

                                    }

                                }

                                // Refreshes the grid after positions change.
                                idj.DataSource.Refresh();


                                // Each occuppedLines entry is indexed by car id at [0]. The first
                                // entry for this car gets pista, tiempo, position and laps at [1]
                                // to [4].
                                var ocululiness = occuppedLines.Where((d) => { return d[0] == race.Drivers[Index].carid; });
                                if (ocululiness.Count() > 0)
                                {
                                    ocululiness.First()[1] = pista;
                                    ocululiness.First()[2] = tiempo;
                                    ocululiness.First()[3] = race.Drivers[Index].Index.ToString();
                                    ocululiness.First()[4] = race.Drivers[Index].Laps.ToString();
                                }


                                //traking phantom
                                if (race.Drivers[Index].Phantom && config.IACross && config.RaceMode != RaceMode.Classic)
                                {
                                    //phanthom stage
                                    await this.PhantomChangeLineManager(race.Drivers[Index]);

                                }


                                //Checking Winner
                                if (race.Drivers[Index].Index == 1 && race.Drivers[Index].Laps == config.Laps)
                                {
                                    // Only the driver who is first on positions at the moment they
                                    // complete config.Laps is made winner.
                                    YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnWin);
                                    race.Drivers[Index].Winner = true;
                                    race.Events.Add(new RaceEvent() { Date = race.RaceTimer, Type = raceEventType.Winner, Driver = race.Drivers[Index].Name });

                                    if (appGlobalSettings.SoundGanador)
                                    {
                                        Text2Speech(String.Format("{0} {1}", race.Drivers[Index].Name, ResourceManagerHelper.GetTranslation("RaceManagerViewModel_0", true)));
                                    }

                                    //if finalize selection is by first winner:
                                    //1- finalize all drivers
                                    if (appGlobalSettings.FinalizeSelectionMode == 1)
                                    {
                                        // Setting the count to all drivers guarantees the finish
                                        // check below passes, so the whole race ends with the
                                        // first winner.
                                        cocheFinalizadoCount = race.Drivers.Count();
                                    }

                                }

                                // The race ends when the finished count reaches the number of
                                // drivers not disqualified. Example: 4 drivers with 1 disqualified
                                // need 3 finished (including safety cars) to end.
                                if (cocheFinalizadoCount >= race.Drivers.Where(d => { return d.Descalificado == false; }).Count())
                                {
                                    //finish race
                                    List<DriverResult> driverResult = new List<DriverResult>();

                                    // For each driver, guests are skipped when saving fastest
                                    // laps, and each phantom car gets AUTO 0 (when PhantomAuto is
                                    // on) followed by FRENO 100.
                                    foreach (var driver in race.Drivers)
                                    {
                                        DriverResult item = new DriverResult();
                                        item.Name = driver.Name;
                                        item.CarName = driver.SelectedCar.Nombre;
                                        item.BestLap = driver.BestLap;
                                        item.BestLap = driver.BestLap;
                                        item.Position = driver.Index;
                                        driverResult.Add(item);

                                        if (!driver.Invitado)
                                        {
                                            await InsertFastestLap(driver);
                                        }

                                        //apagar luces Phantom
                                        if (driver.Phantom)
                                        {
                                            if (appGlobalSettings.PhantomAuto)
                                            {
                                                await BluetoothManager.Write(driver.carid, "AUTO", "0");
                                            }

                                            await BluetoothManager.Write(driver.carid, "FRENO", "100");
                                        }
                                    }

                                    // Clears the safety car state so it does not carry into the
                                    // ended race.
                                    race.SafetyCarDeployed = false;

                                    try
                                    {
                                        var driverStatsController = new DriverStatsController();

                                        // One stats row per non-guest driver. App drivers are
                                        // written only when they have an AppID.
                                        foreach (var d in race.Drivers)
                                        {
                                            if (!d.Invitado)
                                            {
                                                if (!d.App)
                                                {
                                                    await driverStatsController.Insert(new DriverStatsDB() { DriverID = d.ID, Position = d.Index, Stops = d.Stops, Laps = d.Laps });
                                                }
                                                else if (!String.IsNullOrEmpty(d.AppID))
                                                {
                                                    await driverStatsController.Insert(new DriverStatsDB() { DriverID = d.ID, Position = d.Index, Stops = d.Stops, Laps = d.Laps });
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed insert stops the remaining inserts, but the
                                        // race is still marked as ended below.
                                        Debug.WriteLine(ex.Message);
                                    }

                                    // final makes later readings skip all lap logic, and the
                                    // main-thread block below shows the end-of-race buttons.
                                    final = true;
                                    raceStarted = false;

                                }
                                else
                                {
                                    //route seek to zero
                                    if (race.Drivers[Index].Laps == config.Laps && race.Drivers[Index].Phantom)
                                    {

                                        // A phantom car that has completed its laps gets AUTO 0
                                        // and FRENO 100 while the race goes on for the others.
                                        if (appGlobalSettings.PhantomAuto)
                                        {
                                            await BluetoothManager.WriteCarSetting(race.Drivers[Index], "AUTO", "0");
                                        }

                                        await BluetoothManager.WriteCarSetting(race.Drivers[Index], "FRENO", "100");

                                    }
                                }

                                // Queued to the main thread, so final and positions are read when
                                // the lambda runs, not when it is queued.
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    // Announces the last lap when the leader starts it, outside
                                    // Time and Classification modes. Example: config.Laps 10 and
                                    // the leader finishing lap 9 trigger the speech.
                                    if (final == false && config.RaceMode != RaceMode.Time && final == false
                                        && config.RaceMode != RaceMode.Classification &&
                                        race.Drivers[Index].Index == 1 && race.Drivers[Index].Laps == config.Laps - 1)
                                    {
                                        if (appGlobalSettings.SoundUltimaVuelta)
                                        {
                                            Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerViewModel_3", true));
                                        }
                                    }

                                    // orderedList[0] is the leader, so the counter shows the
                                    // leader's laps over the race length.
                                    txtVueltas.Text = String.Format("{0}/{1}", orderedList[0].Laps.ToString(), config.Laps.ToString());
                                    widgetMaster.Update(WidgetType.CurrentLap);

                                    if (final == true)
                                    {
                                        btnRestart.IsVisible = true;
                                        btnFinalize.IsVisible = false;
                                        btnResult.IsVisible = true;

                                        // Background update of car records. Unlike the per-lap
                                        // update in OnlineGameMode, the whole race distance
                                        // (Lenght * Laps / 100000) is added here at once, followed
                                        // by SendStatistics.
                                        Task.Run(async () =>
                                        {
                                            var carController = new CarController();

                                            foreach (var item in race.Drivers)
                                            {
                                                var cardb = await carController.Get(item.SelectedCar.ID);

                                                // A win adds to Victory, and to VictorySpecial
                                                // only when the race is special.
                                                cardb.Victory = item.Winner == true ? cardb.Victory + 1 : cardb.Victory;
                                                if (config.isSpecial)
                                                    cardb.VictorySpecial = item.Winner == true ? cardb.VictorySpecial + 1 : cardb.VictorySpecial;
                                                cardb.Stops = cardb.Stops + item.Stops;

                                                if (selectedTrack != null)
                                                {
                                                    cardb.KilometrosRecorridos = cardb.KilometrosRecorridos + (selectedTrack.Lenght * item.Laps / 100000);
                                                }


                                                await carController.Update(cardb);
                                            }

                                            //update in databae all drivers
                                            await SendStatistics();
                                        });
                                    }

                                });
                            }

                        }
                        else
                        {
                            // A driver's first reading only sets the reference time and fires the
                            // light event, whatever pista says.
                            race.Drivers[Index].LastLap = timemilisec;
                            race.Drivers[Index].lastlapTimeSpan = DateTime.UtcNow.Ticks;

                            YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnFirstLap);

                        }

                    }

                }
            }
            catch (Exception ex)
            {

            }

        }

        /// <summary>
        /// Ends a timed race: the non-disqualified driver with the lowest Index wins, phantom cars
        /// are stopped and records are updated. Exceptions are swallowed.
        /// </summary>
        protected override void EndOfTime()
        {
            //Winner in time mode

            try
            {
                // raceStarted is cleared at the end, so a second call does nothing.
                if (raceStarted)
                {

                    List<Drivers> ordered = new List<Drivers>();

                    // Both branches sort by the Index already given to drivers; in Classification
                    // mode that Index comes from the ordering done elsewhere.
                    if (config.RaceMode != RaceMode.Classification)
                    {
                        ordered = ListData.OrderBy(v => v.Index).ToList();
                    }
                    else
                    {
                        //drivers are sorted previously in GameRace
                        ordered = ListData.OrderBy(v => v.Index).ToList();
                    }

                   // Deferred query: each First() below re-evaluates it against the same ordered
                   // list.
                   var winner = ordered.Where(d => { return d.Descalificado == false; });

                    if (winner.Count() > 0)
                    {
                         // Here the win is announced without checking SoundGanador.
                         winner.First().Winner = true;
                        race.Events.Add(new RaceEvent() { Date = race.RaceTimer, Type = raceEventType.Winner, Driver = winner.First().Name });
                        YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnWin);
                        Text2Speech(String.Format("{0} {1}", winner.First().Name, ResourceManagerHelper.GetTranslation("RaceManagerViewModel_0", true)));

                        // Adds one to the winner's VictoryCount in the driver table; nothing
                        // happens if the driver record is missing.
                        Task.Run(async () =>
                        {

                            var driverController = new DriverController();
                            var winnerDriverDB = await driverController.Get(winner.First().ID);

                            if (winnerDriverDB != null)
                            {
                                winnerDriverDB.VictoryCount++;
                                await driverController.Update(winnerDriverDB);
                            }
                        });
                        




                        // With a winner the results button is shown; with every driver
                        // disqualified it stays hidden.
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            btnFinalize.IsVisible = false;
                            btnRestart.IsVisible = true;
                            btnResult.IsVisible = true;
                        });
                    }
                    else
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            btnFinalize.IsVisible = false;
                            btnRestart.IsVisible = true;
                            btnResult.IsVisible = false;
                        });
                    }

                    final = true;

                    //switch off leds and put phantom all zero when finish time trial
                    foreach (var item in race.Drivers.Where(d => d.Phantom))
                    {
                        // Each phantom's commands are queued on the main thread and not awaited,
                        // so these writes can still be running when the code below starts.
                        MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            if (appGlobalSettings.PhantomAuto == true)
                            {
                                await BluetoothManager.WriteCarSetting(item, "AUTO", "0");
                            }

                            await BluetoothManager.WriteCarSetting(item, "FRENO", "100");
                        });
                    }


                    // A second pass in reverse order sends FRENO 100 to each phantom car again.
                    foreach (var item in race.Drivers.Where(d => d.Phantom).Reverse())
                    {
                        MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await BluetoothManager.WriteCarSetting(item, "FRENO", "100");
                        });
                    }




                    // Adds Victory, VictoryClassification (Classification mode only),
                    // VictorySpecial (special races only), stops and distance to each car record,
                    // then stores the race statistics.
                    Task.Run(async () =>
                    {
                        var carController = new CarController();


                        foreach (var item in race.Drivers)
                        {
                            var cardb = await carController.Get(item.SelectedCar.ID);

                            cardb.Victory = item.Winner == true ? cardb.Victory + 1 : cardb.Victory;
                            if (config.RaceMode == RaceMode.Classification)
                                cardb.VictoryClassification = item.Winner == true ? cardb.VictoryClassification + 1 : cardb.VictoryClassification;

                            if (config.isSpecial)
                            {
                                cardb.VictorySpecial = item.Winner == true ? cardb.VictorySpecial + 1 : cardb.VictorySpecial;
                            }

                            cardb.Stops = cardb.Stops + item.Stops;


                            if (selectedTrack != null)
                            {
                                cardb.KilometrosRecorridos = cardb.KilometrosRecorridos + (selectedTrack.Lenght * item.Laps / 100000);
                            }

                            await carController.Update(cardb);
                        }


                        //update in databae all drivers
                        await SendStatistics();
                    });

                    final = true;
                    raceStarted = false;
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Errors from loading are swallowed, so the command never fails.
        /// </summary>
        protected override async Task ExecuteLoadItemsCommand()
        {

            try
            {
                await LoadData();
            }
            catch (Exception ex)
            {
            }
        }



        public async Task LoadData()
        {
            // IsBusy keeps a second load from running while one is in progress; the finally block
            // always clears it.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                // The grid is loaded only before the race starts and not in analog mode; Data is
                // assigned in every case.
                if (!raceStarted && !raceStarting && !isAnalogic)
                    await LoadGrid();
                Data = race;
            }
            catch (Exception ex)
            {
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Puts on the grid each synced car that has a driver assigned (CarAssigmentPage), with the
        /// car's tuning and ghost, and sets the new car up for the race.
        /// </summary>
        private async Task LoadGrid()
        {
            var carController = new CarController();
            // Assignments link car IDs to driver IDs; cars with no assignment or with an unknown
            // driver are skipped.
            var assigned = await carController.GetAssignedSyncList();
            var drivers = await new DriverController().GetList();

            foreach (var car in await carController.GetSyncList())
            {
                var assignment = assigned.FirstOrDefault(a => a.CarID == car.ID);
                var driverDB = assignment == null ? null : drivers.FirstOrDefault(d => d.ID == assignment.DriverID);
                // Skipping a driver-and-car pair already in the race lets repeated loads add only
                // new cars, without duplicates.
                if (driverDB == null || race.Drivers.Any(d => d.ID == driverDB.ID && d.SelectedCar.ID == car.ID))
                    continue;

                var driver = new Drivers()
                {
                    ID = driverDB.ID, Name = driverDB.Nombre, Alias = driverDB.Alias, Dorsal = driverDB.Dorsal, Color = driverDB.Color,
                    AppID = driverDB.AppID, App = !string.IsNullOrEmpty(driverDB.AppID), Junior = driverDB.Junior, JuniorSpeed = driverDB.JuniorSpeed,
                    JuniorBox = driverDB.JuniorBox, JuniorPenalty = driverDB.JuniorPenalty, Sound = driverDB.Sound,
                    carid = car.SyncID, SelectedCar = car, Phantom = car.Phantom, Lights = car.Light, GasoilType = car.FuelTank,
                    TyreType = GetTyre(car.TyreS1), Active = true, MessageSF = ResourceManagerHelper.GetTranslation("RaceManagerPage_60")
                };
                // A phantom car gets its ghost record by PhantomID. It counts as a safety car only
                // when that record exists and is marked IsSecurity.
                if (car.Phantom)
                {
                    driver.SelectedPhantom = await new PhantomController().Get(car.PhantomID);
                    driver.PhantomSafetyCar = driver.SelectedPhantom != null && driver.SelectedPhantom.IsSecurity;
                }

                // The driver goes into both race.Drivers and ListData, keeping the two lists in
                // step; the lap handlers read both.
                race.Drivers.Add(driver);
                ListData.Add(driver);
                await LoadDriversConfig(driver);
            }

            // EmptyList reflects whether the grid ended up with no drivers at all.
            race.EmptyList = race.Drivers.Count == 0;
            idj.DataSource?.Refresh();
        }

        /// <summary>
        /// Stores the race just run (RaceResultsDB) and keeps it for the results page.
        /// </summary>
        public async Task SendStatistics()
        {
            // The winner is the first driver flagged Winner; with none, Winner stays null.
            var winner = race.Drivers.FirstOrDefault(d => d.Winner);
            // statistics is assigned before the insert, so the results page has it even if saving
            // fails. The ID is the current tick count.
            statistics = new RaceStatistics()
            {
                ID = DateTime.Now.Ticks,
                Date = DateTime.Now,
                GameMode = race.GameMode,
                Winner = winner?.Name,
                FastestLap = race.FastestLapShow,
                Events = race.Events.ToList(),
                Drivers = race.Drivers.OrderBy(d => d.Index).Select(d => new DriverResult()
                {
                    Name = d.Name, CarName = d.SelectedCar.Nombre, BestLap = d.BestLap, Position = d.Index, Laps = d.Laps
                }).ToList()
            };

            // The whole statistics object is stored as Newtonsoft JSON, with the date kept in its
            // own column.
            await new RaceResultsController().Insert(new RaceResultsDB()
            {
                Date = statistics.Date,
                Data = Newtonsoft.Json.JsonConvert.SerializeObject(statistics)
            });
        }
    }
}
