/*
 * Processes one lap-sensor message for the car in `coche`, using the time text in `tiempo` and the
 * lane marker in `pista`, and updates the shared race state in `race`, `PitList`, `occuppedLines`
 * and the final/started flags. The crossing is first checked against the driver list, the
 * false-start, cap and debounce rules. It is then handled as a pit entry (`"I"`), a pit exit
 * (`"O"`) or an ordinary line crossing, where laps, penalties, safety-car counts, best and fastest
 * laps are updated. Except for pit entries, positions are then recomputed and winner and race-end
 * checks run. UI refreshes and end-of-race car statistics are queued on the main thread and a
 * background task.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Evvilio.Clases;
using Evvilio.Clases.Yeelight;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Platform.Services;
using Evvilio.Services;
using Evvilio.Utils;
using SQLite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Evvilio.ViewModels {
  public partial class RaceManagerViewModel : RaceManagerBase {

    /// <summary>
    /// Declared async void, so callers cannot await it or see its errors; any exception in the
    /// body, such as a failed parse, is caught at the end and the crossing is dropped.
    /// </summary>
    public async void LapGameMode(string msg) {
      try {
        // Nothing happens unless some driver has `carid` equal to `coche` and `tiempo` already
        // holds text.
        if (this.race.Drivers.Count<Drivers>((Func<Drivers, bool>) (d => d.carid == this.coche)) > 0 && !string.IsNullOrEmpty(this.tiempo)) {
          // With duplicate car ids, only the first matching driver is used for the rest of the
          // method.
          int index = this.race.Drivers.IndexOf(this.race.Drivers.Where<Drivers>((Func<Drivers, bool>) (d => d.carid == this.coche)).First<Drivers>());
          // A disqualified car's crossings are ignored completely, including the position update.
          if (this.race.Drivers[index].Descalificado)
            return;
          // For non-analogic input, the first character of `msg` is appended to `tiempo` before
          // parsing, so it becomes the last character of the time string.
          if (!this.isAnalogic) {
            string s = msg.Substring(0, 1);
            this.tiempo += s;
          }
          // Parsing uses es-ES, where the comma is the decimal separator, so "12,34" becomes
          // 12.34. Text that does not parse throws, and the outer catch drops the crossing.
          double time = double.Parse(this.tiempo, (IFormatProvider) new CultureInfo("es-ES"));
          // Crossing while `raceStarting` is set counts as a false start for drivers who are not
          // exempt juniors. Analogic input returns here, so that crossing is not processed at all.
          if (this.config.Penalty && (!this.race.Drivers[index].Junior || this.race.Drivers[index].JuniorPenalty) && this.raceStarting) {
            if (this.isAnalogic)
              return;
            // Only Laps, Time and Classification mark the penalty. In other modes the crossing
            // continues with no penalty.
            if (this.config.RaceMode == Race.RaceMode.Laps || this.config.RaceMode == Race.RaceMode.Time || this.config.RaceMode == Race.RaceMode.Classification) {
              if (this.appGlobalSettings.SoundPenalizacion)
                this.Text2Speech(string.Format("{0} {1}", (object) this.race.Drivers[index].Name, (object) ResourceManagerHelper.GetTranslation("RaceManagerViewModel_10", true)));
              this.race.Drivers[index].PitBoxSpeedPenalty = true;
              this.AnimatePenaltyAlert(this.race.Drivers[index].Name);
            }
          }
          // `checkPhantom` runs before the cap check below, so it also runs for crossings that the
          // cap then ignores.
          await this.checkPhantom(this.race.Drivers[index]);
          // Once the race is final, or the car has its full lap count in Laps, Maddness or
          // Quick, further crossings for it are ignored. Time and Classification are not capped
          // here.
          if (this.final || (this.config.RaceMode == Race.RaceMode.Laps && this.race.Drivers[index].Laps >= this.config.Laps || this.config.RaceMode == Race.RaceMode.Maddness && this.race.Drivers[index].Laps >= this.config.Laps) || this.config.RaceMode == Race.RaceMode.Quick && this.race.Drivers[index].Laps >= this.config.Laps)
            return;
          // A phantom safety car crossing while no safety car is deployed and the race has started
          // is sent FRENO 100.
          if (this.race.Drivers[index].PhantomSafetyCar && !this.race.SafetyCarDeployed && this.raceStarted)
            await BluetoothManager.WriteCarSetting(this.race.Drivers[index], "FRENO", "100");
          // In Laps a car that reaches its last lap (19 of 20) with an unserved speed
          // penalty is stopped and disqualified instead of having the lap counted.
          if (this.pista != "I" && this.config.RaceMode == Race.RaceMode.Laps && this.race.Drivers[index].Laps >= this.config.Laps - 1 && this.race.Drivers[index].PitBoxSpeedPenalty) {
            // The car is stopped and disqualified without its lap being counted. Execution still
            // falls through to the position recalculation further down.
            await BluetoothManager.WriteCarSetting(this.race.Drivers[index], "STOP", "");
            if (this.appGlobalSettings.SoundPenalizacion)
              this.Text2Speech(string.Format("{0} {1}", (object) this.race.Drivers[index].Name, (object) ResourceManagerHelper.GetTranslation("RaceManagerViewModel_7", true)));
            this.race.Drivers[index].Descalificado = true;
            this.race.Drivers[index].PitBoxSpeedPenalty = false;
          }
          else {
            // A `LastLap` of 0.0 means this car has no reference crossing yet. The `else if` below
            // records the first one without counting a lap.
            if (this.race.Drivers[index].LastLap != 0.0) {
              if (this.pista != "I") {
                // Debounce: a crossing closer to the previous one than `LapMinimalTime` is
                // dropped. For example, with `LastLap` 10.0, time 11.5 and a minimum of 3, the gap
                // 1.5 is less than 3, so the method returns.
                if (time - this.race.Drivers[index].LastLap < this.appGlobalSettings.LapMinimalTime)
                  return;
                // Pit-exit lane: the car leaves the box and its exit speed and tyres are set.
                if (this.pista == "O") {
                  this.SetPitExitSpeedTyres(this.race.Drivers[index]);
                  this.race.Drivers[index].Box = false;
                  // A car leaving the pit under safety car gets one less than the safety car's
                  // count. The increment further down on this same crossing then makes the counts
                  // equal, so the greater-than check does not penalise it. For example, a safety
                  // car at 4 gives 3, which becomes 4, and 4 > 4 is false.
                  if (this.race.SafetyCarDeployed) {
                    IEnumerable<Drivers> safetyCars = this.race.Drivers.Where<Drivers>((Func<Drivers, bool>) (d => d.PhantomSafetyCar));
                    if (safetyCars.Count<Drivers>() > 0)
                      this.race.Drivers[index].LapsSafetyCar = safetyCars.First<Drivers>().LapsSafetyCar - 1;
                  }
                  // A phantom safety car leaving the pit returns before any lap counting.
                  if (this.race.Drivers[index].PhantomSafetyCar)
                    return;
                  if (this.config.RaceMode == Race.RaceMode.Laps || this.config.RaceMode == Race.RaceMode.Time || this.config.RaceMode == Race.RaceMode.Classification) {
                    if (this.config.Penalty) {
                      // A stop shorter than `BoxMinimalTime` earns a speed penalty and starts its
                      // lap count. A pending `PitLapPenalty` excuses the short stop once and is
                      // cleared instead.
                      if (this.race.Drivers[index].TimeInPit < this.appGlobalSettings.BoxMinimalTime && !this.race.Drivers[index].Phantom && (!this.race.Drivers[index].Junior || this.race.Drivers[index].JuniorPenalty) && !this.race.Drivers[index].PitLapPenalty) {
                        if (this.appGlobalSettings.SoundPenalizacion)
                          this.Text2Speech(string.Format("{0} {1}", (object) this.race.Drivers[index].Name, (object) ResourceManagerHelper.GetTranslation("RaceManagerViewModel_9", true)));
                        this.race.Drivers[index].PitBoxSpeedPenalty = true;
                        this.AnimatePenaltyAlert(this.race.Drivers[index].Name);
                        ++this.race.Drivers[index].PitBoxSpeedLaps;
                      }
                      else if (this.race.Drivers[index].PitLapPenalty)
                        this.race.Drivers[index].PitLapPenalty = false;
                    }
                    // Pit bookkeeping is reset only in the three modes above. In other modes the
                    // car stays in `PitList`.
                    this.PitList.Remove(this.coche);
                    this.race.Drivers[index].TimeInPit = 0;
                    this.race.Drivers[index].TyrePit = false;
                    this.race.Drivers[index].TyreChanged = false;
                  }
                }
                else {
                  // A main-lane crossing by the phantom safety car after the end was pressed
                  // restarts the safety-car lap timer and allows the pit-entry call again.
                  if (this.race.SafetyCarDeployed && this.safetyPressedEnd && this.race.Drivers[index].PhantomSafetyCar) {
                    this.safetyCarStartLap = DateTime.Now.Ticks;
                    this.safetyEntryPitCalled = false;
                  }
                  // A car still listed in `PitList` that crosses on this lane is treated as having
                  // finished its stop here, with the same short-stop rule as the pit-exit lane.
                  if (this.PitList.Contains(this.coche)) {
                    if (this.race.Drivers[index].TimeInPit < this.appGlobalSettings.BoxMinimalTime && !this.race.Drivers[index].Phantom && (!this.race.Drivers[index].Junior || this.race.Drivers[index].JuniorPenalty) && !this.race.Drivers[index].PitLapPenalty) {
                      if (this.appGlobalSettings.SoundPenalizacion)
                        this.Text2Speech(string.Format("{0} {1}", (object) this.race.Drivers[index].Name, (object) ResourceManagerHelper.GetTranslation("RaceManagerViewModel_9", true)));
                      this.race.Drivers[index].PitBoxSpeedPenalty = true;
                      this.AnimatePenaltyAlert(this.race.Drivers[index].Name);
                      ++this.race.Drivers[index].PitBoxSpeedLaps;
                    }
                    else if (this.race.Drivers[index].PitLapPenalty)
                      this.race.Drivers[index].PitLapPenalty = false;
                    // Time in pit of at least `BoxPenalizationTime` serves an active speed
                    // penalty. The penalty is cleared and its lap count reset to -1.
                    if (this.race.Drivers[index].PitBoxSpeedPenalty && this.race.Drivers[index].TimeInPit >= this.appGlobalSettings.BoxPenalizationTime) {
                      this.race.Drivers[index].PitBoxSpeedPenalty = false;
                      this.race.Drivers[index].PitBoxSpeedLaps = -1;
                    }
                    this.PitList.Remove(this.coche);
                    this.race.Drivers[index].TimeInPit = 0;
                  }
                }
                // A sound value of 0 means no car sound.
                if (this.race.Drivers[index].Sound != 0)
                  AudioService.PlayAudioFile(CarSoundUtil.ParseSound(this.race.Drivers[index].Sound));
                // While a speed penalty is active, each counted crossing advances
                // `PitBoxSpeedLaps`. The car is stopped and disqualified once the count reaches
                // `BoxPenalizationLaps`, or when it is already on its last lap. It returns without
                // counting the lap or updating positions.
                if ((this.config.RaceMode == Race.RaceMode.Laps || this.config.RaceMode == Race.RaceMode.Time || this.config.RaceMode == Race.RaceMode.Classification) && this.race.Drivers[index].PitBoxSpeedPenalty) {
                  if (this.race.Drivers[index].PitBoxSpeedLaps >= this.appGlobalSettings.BoxPenalizationLaps || this.race.Drivers[index].Laps >= this.config.Laps - 1) {
                    await BluetoothManager.WriteCarSetting(this.race.Drivers[index], "STOP", "");
                    if (this.appGlobalSettings.SoundPenalizacion)
                      this.Text2Speech(string.Format("{0} {1}", (object) this.race.Drivers[index].Name, (object) ResourceManagerHelper.GetTranslation("RaceManagerViewModel_7", true)));
                    this.race.Drivers[index].Descalificado = true;
                    this.race.Drivers[index].PitBoxSpeedPenalty = false;
                    return;
                  }
                  // The warning fires one crossing before the stop. With `BoxPenalizationLaps` 3,
                  // a crossing at count 2 warns and moves to 3, and the next crossing reaches 3 >=
                  // 3 and stops the car.
                  if (this.race.Drivers[index].PitBoxSpeedLaps + 1 == this.appGlobalSettings.BoxPenalizationLaps && this.appGlobalSettings.SoundPenalizacion)
                    this.Text2Speech(string.Format("{0} {1}", (object) this.race.Drivers[index].Name, (object) ResourceManagerHelper.GetTranslation("RaceManagerViewModel_8", true)));
                  ++this.race.Drivers[index].PitBoxSpeedLaps;
                }
                if (this.config.RaceMode == Race.RaceMode.Laps || this.config.RaceMode == Race.RaceMode.Time || this.config.RaceMode == Race.RaceMode.Classification) {
                  if (this.race.SafetyCarDeployed) {
                    // The phantom safety car only counts its own safety-car laps and returns, so
                    // it never gains race laps.
                    if (this.race.Drivers[index].PhantomSafetyCar) {
                      ++this.race.Drivers[index].LapsSafetyCar;
                      return;
                    }
                    if (!this.race.Drivers[index].PitBoxSpeedPenalty) {
                      IEnumerable<Drivers> safetyCars = this.race.Drivers.Where<Drivers>((Func<Drivers, bool>) (d => d.PhantomSafetyCar));
                      if (safetyCars.Count<Drivers>() > 0) {
                        // A car's safety-car lap count advances only after the safety car has
                        // counted at least one lap, and never for phantoms or exempt juniors.
                        if (safetyCars.First<Drivers>().LapsSafetyCar != 0 && !this.race.Drivers[index].Phantom && (!this.race.Drivers[index].Junior || this.race.Drivers[index].JuniorPenalty))
                          ++this.race.Drivers[index].LapsSafetyCar;
                        // A car that has more safety-car laps than the safety car itself gets a
                        // speed penalty. Cars already penalised skip this whole block.
                        if (this.config.Penalty && this.race.Drivers[index].LapsSafetyCar > safetyCars.First<Drivers>().LapsSafetyCar && !this.race.Drivers[index].Phantom && !this.race.Drivers[index].PhantomSafetyCar) {
                          if (this.appGlobalSettings.SoundPenalizacion)
                            this.Text2Speech(string.Format("{0} {1}", (object) this.race.Drivers[index].Name, (object) ResourceManagerHelper.GetTranslation("RaceManagerViewModel_13", true)));
                          this.race.Drivers[index].PitBoxSpeedPenalty = true;
                          this.AnimatePenaltyAlert(this.race.Drivers[index].Name);
                        }
                      }
                    }
                  }
                }
                // Covers the phantom safety car in modes that did not return above.
                if (this.race.Drivers[index].PhantomSafetyCar)
                  return;
                ++this.race.Drivers[index].Laps;
                this.race.Drivers[index].LapsShow = this.race.Drivers[index].Laps.ToString();
                // The lap time is this crossing minus the previous one. For example, `LastLap`
                // 40.2 and time 52.7 give 12.5, which is added to the total and shown as the last
                // lap.
                this.race.Drivers[index].AllLapsTimes += time - this.race.Drivers[index].LastLap;
                this.race.Drivers[index].LastLapShow = time - this.race.Drivers[index].LastLap;
                this.race.Drivers[index].LastLapShow = time - this.race.Drivers[index].LastLap;
                this.race.Drivers[index].LastLapShowFormatted = DateUtils.DateFromDouble(this.race.Drivers[index].LastLapShow);
                // The lap is stored with `Box` set for pit-exit crossings. `Speed` still holds the
                // previous lap's value here because it is recomputed only below.
                this.race.Drivers[index].LapsTime.Add(new Lap() {
                  Index = this.race.Drivers[index].Laps,
                  Time = time - this.race.Drivers[index].LastLap,
                  Box = this.pista == "O",
                  Speed = this.race.Drivers[index].Speed,
                  Penalty = this.race.Drivers[index].PitBoxSpeedPenalty
                });
                this.widgetMaster.Update(SyneDex.Entities.WidgetType.DriverTime);
                // Every `PhantomReduceSpeedLaps`-th lap a phantom gets extra brake. For speed 80,
                // a normal lap gives -(100-80) = -20, and a reduced lap gives -(100-80+24) = -44.
                if (this.race.Drivers[index].Phantom && this.race.Drivers[index].Laps != 0 && this.config.PhantomReduceSpeedLaps != 0) {
                  if (this.race.Drivers[index].Laps % this.config.PhantomReduceSpeedLaps == 0)
                    this.race.Drivers[index].currentFreno = (100 - Convert.ToInt32(this.race.Drivers[index].SelectedPhantom.speed) + Convert.ToInt32(Convert.ToInt32(this.race.Drivers[index].SelectedPhantom.speed) * 0.3)) * -1;
                  else
                    this.race.Drivers[index].currentFreno = (100 - Convert.ToInt32(this.race.Drivers[index].SelectedPhantom.speed)) * -1;
                  this.WriteCarFRENOVariables(this.race.Drivers[index]);
                }
                if (this.selectedTrack != null && this.selectedTrack.Lenght != 0.0)
                  this.race.Drivers[index].Speed = this.selectedTrack.Lenght / 100.0 / this.race.Drivers[index].LastLapShow;
                // A `BestLap` of 0.0 means no lap recorded yet, so the first lap becomes the best.
                if (this.race.Drivers[index].BestLap == 0.0) {
                  this.race.Drivers[index].BestLap = time - this.race.Drivers[index].LastLap;
                  this.race.Drivers[index].BestLapShowFormatted = DateUtils.DateFromDouble(this.race.Drivers[index].BestLap);
                }
                else if (time - this.race.Drivers[index].LastLap < this.race.Drivers[index].BestLap) {
                  this.race.Drivers[index].BestLap = time - this.race.Drivers[index].LastLap;
                  this.race.Drivers[index].BestLapShowFormatted = DateUtils.DateFromDouble(this.race.Drivers[index].BestLap);
                }
                // A new race fastest lap moves the flag to this driver alone and triggers an
                // event, widget updates and speech. The track-record widget is skipped for guest
                // drivers.
                if (time - this.race.Drivers[index].LastLap < this.race.FastestLap) {
                  foreach (Drivers driver in this.race.Drivers)
                    driver.HasFastestLap = false;
                  this.race.Drivers[index].HasFastestLap = true;
                  this.race.FastestLap = time - this.race.Drivers[index].LastLap;
                  this.race.FastestLapShow = this.race.FastestLap;
                  this.race.FastestLapShowFormatted = DateUtils.DateFromDouble(this.race.FastestLap);
                  this.race.Events.Add(new RaceEvent() {
                    Date = this.race.RaceTimer,
                    Type = raceEventType.FastestLap,
                    Driver = this.race.Drivers[index].Name
                  });
                  this.widgetMaster.Update(SyneDex.Entities.WidgetType.BestLap);
                  if (this.appGlobalSettings.SoundVueltaRapida)
                    this.Text2Speech(string.Format(ResourceManagerHelper.GetTranslation("RaceManagerViewModel_5", true), (object) this.race.Drivers[index].Name));
                  if (this.selectedTrack != null && !this.race.Drivers[index].Invitado)
                    this.widgetMaster.Update(SyneDex.Entities.WidgetType.BestTrackTime);
                }
                else if (this.race.Drivers[index].HasFastestLap && this.race.Drivers[index].BestLap != this.race.FastestLap)
                  this.race.Drivers[index].HasFastestLap = false;
                // This crossing becomes the reference for the next lap. The UTC ticks break ties
                // in the ordering below, where the earlier crossing ranks ahead.
                this.race.Drivers[index].LastLap = time;
                this.race.Drivers[index].lastlapTimeSpan = DateTime.UtcNow.Ticks;
              }
              else {
                // Pit-entry lane with a prior reference crossing. No lap is counted and no
                // debounce applies.
                AudioService.PlayAudioFile("enteringbox");
                // The phantom safety car entering the pit after the end was pressed is braked, and
                // the end-of-safety-car handler runs.
                if (this.race.SafetyCarDeployed && this.safetyPressedEnd && this.race.Drivers[index].PhantomSafetyCar) {
                  await BluetoothManager.WriteCarSetting(this.race.Drivers[index], "FRENO", "100");
                  this.safetyBackToPit = true;
                  this.race.Drivers[index].MessageSF = ResourceManagerHelper.GetTranslation("RaceManagerPage_60", false);
                  this.OnEndSafetyCarEventHandler((object) this, false);
                }
                if (this.config.RaceMode == Race.RaceMode.Laps || this.config.RaceMode == Race.RaceMode.Time || this.config.RaceMode == Race.RaceMode.Classification) {
                  if (!this.race.Drivers[index].Phantom) {
                    this.race.Drivers[index].Box = true;
                    this.race.Drivers[index].TimePitShow = 0.0;
                    // The tyre-change window opens only for non-exempt drivers without an active
                    // speed penalty.
                    if ((!this.race.Drivers[index].Junior || this.race.Drivers[index].JuniorBox) && !this.race.Drivers[index].PitBoxSpeedPenalty) {
                      this.race.Drivers[index].TimeInPit = 0;
                      this.race.Drivers[index].TyrePit = true;
                      this.race.Drivers[index].TyreChanged = false;
                    }
                    // The stop is counted and the car is added to `PitList` for non-junior
                    // drivers, juniors allowed the box, or penalised juniors with `JuniorPenalty`.
                    if ((!this.race.Drivers[index].Junior || this.race.Drivers[index].JuniorBox) || this.race.Drivers[index].Junior && this.race.Drivers[index].JuniorPenalty && this.race.Drivers[index].PitBoxSpeedPenalty) {
                      ++this.race.Drivers[index].Stops;
                      this.race.Drivers[index].TimeInPit = 0;
                      this.race.Drivers[index].TyreChanged = false;
                      this.PitList.Add(this.coche);
                      this.AddCarPitManager(this.coche);
                    }
                  }
                }
              }
              // Lights reflect whether any car is in the pit after this crossing.
              if (this.PitList.Count > 0)
                YeelightEvents.OnLightEvent?.Invoke(string.Empty, YeelightEventsEnum.OnBox);
              else
                YeelightEvents.OnLightEvent?.Invoke(string.Empty, YeelightEventsEnum.OnBoxEmpty);
            }
            else if (this.pista != "I") {
              // The first crossing only sets the time reference and fires the first-lap light.
              // `Laps` stays 0.
              this.race.Drivers[index].LastLap = time;
              this.race.Drivers[index].lastlapTimeSpan = DateTime.UtcNow.Ticks;
              YeelightEvents.OnLightEvent?.Invoke(string.Empty, YeelightEventsEnum.OnFirstLap);
            }
            // Pit-entry crossings stop here and do not trigger a position update.
            if (this.pista != "I") {
              // Tyres and fuel are updated on non-pit-exit crossings once the car has at least one
              // lap. Phantoms and exempt juniors are skipped.
              if ((this.config.RaceMode == Race.RaceMode.Laps || this.config.RaceMode == Race.RaceMode.Time || this.config.RaceMode == Race.RaceMode.Classification || this.config.RaceMode == Race.RaceMode.Quick) && !this.race.Drivers[index].Phantom && (!this.race.Drivers[index].Junior || this.race.Drivers[index].JuniorBox) && this.pista != "O" && this.race.Drivers[index].Laps != 0) {
                await this.TyresManagement(this.coche, index);
                await this.FuelManagement(this.coche, index);
              }
              List<Drivers> orderedList;
              // Outside Classification, order is most laps first, then earliest last crossing. For
              // example, two cars on 5 laps crossing at ticks 90 and 100 rank 90 first. In
              // Classification, drivers with no best lap go last and the rest follow by ascending
              // best lap.
              if (this.config.RaceMode != Race.RaceMode.Classification)
                orderedList = this.ListData.OrderByDescending<Drivers, int>((Func<Drivers, int>) (d => d.Laps)).ThenBy<Drivers, long>((Func<Drivers, long>) (v => v.lastlapTimeSpan)).ToList<Drivers>();
              else
                orderedList = this.ListData.OrderBy<Drivers, bool>((Func<Drivers, bool>) (d => d.BestLap == 0.0)).ThenBy<Drivers, double>((Func<Drivers, double>) (d => d.BestLap)).ToList<Drivers>();
              // The old position is captured before renumbering so that a new leader can be
              // detected below.
              string previousIndex = this.race.Drivers[index].Index.ToString();
              int position = 0;
              object checkIndex = new object();
              int finishedCars = 0;
              // Positions 1..n follow the sorted order. Cars at exactly the configured lap count,
              // and the phantom safety car, count as finished.
              foreach (Drivers drivers in orderedList) {
                lock (checkIndex) {
                  drivers.Index = position + 1;
                  ++position;
                  if (drivers.Laps == this.config.Laps || drivers.PhantomSafetyCar)
                    ++finishedCars;
                }
              }
              // Each `occuppedLines` entry is keyed by car id at [0]. Only the first match gets
              // the lane, time text, position and laps.
              IEnumerable<string[]> carLines = this.occuppedLines.Where<string[]>((Func<string[], bool>) (d => d[0] == this.race.Drivers[index].carid));
              if (carLines.Count<string[]>() > 0) {
                carLines.First<string[]>()[1] = this.pista;
                carLines.First<string[]>()[2] = this.tiempo;
                carLines.First<string[]>()[3] = this.race.Drivers[index].Index.ToString();
                carLines.First<string[]>()[4] = this.race.Drivers[index].Laps.ToString();
              }
              // Phantom lane changes run when `IACross` is on, except in Classic mode.
              if (this.race.Drivers[index].Phantom && this.config.IACross && this.config.RaceMode != Race.RaceMode.Classic)
                await this.PhantomChangeLineManager(this.race.Drivers[index]);
              // The grid refresh is queued on the main thread and not awaited.
              MainThread.BeginInvokeOnMainThread((Action) (() => {
                if (this.idj.DataSource != null)
                  this.idj.DataSource.Refresh();
              }));
              // The leader-change announcement fires only when this driver has just moved to
              // position 1.
              if (this.race.Drivers[index].Index == 1) {
                if (previousIndex != this.race.Drivers[index].Index.ToString() && this.appGlobalSettings.SoundCambioLider) {
                  this.Text2Speech(string.Format("{0} {1}", (object) this.race.Drivers[index].Name, (object) ResourceManagerHelper.GetTranslation("RaceManagerViewModel_6", true)));
                  this.race.Events.Add(new RaceEvent() {
                    Date = this.race.RaceTimer,
                    Type = raceEventType.Leader,
                    Driver = this.race.Drivers[index].Name
                  });
                }
              }
              // The first driver to reach the configured laps while in position 1 wins in Laps,
              // Quick and Maddness. With `FinalizeSelectionMode` 1, `finishedCars` is set to the
              // full count so the race ends on this crossing.
              if (this.config.RaceMode != Race.RaceMode.Free && (this.config.RaceMode == Race.RaceMode.Laps || this.config.RaceMode == Race.RaceMode.Quick || this.config.RaceMode == Race.RaceMode.Maddness) && this.race.Drivers[index].Index == 1 && this.race.Drivers[index].Laps == this.config.Laps) {
                YeelightEvents.OnLightEvent?.Invoke(string.Empty, YeelightEventsEnum.OnWin);
                this.race.Drivers[index].Winner = true;
                this.race.Events.Add(new RaceEvent() {
                  Date = this.race.RaceTimer,
                  Type = raceEventType.Winner,
                  Driver = this.race.Drivers[index].Name
                });
                if (this.appGlobalSettings.SoundGanador)
                  this.Text2Speech(string.Format("{0} {1}", (object) this.race.Drivers[index].Name, (object) ResourceManagerHelper.GetTranslation("RaceManagerViewModel_0", true)));
                if (this.appGlobalSettings.FinalizeSelectionMode == 1)
                  finishedCars = this.race.Drivers.Count<Drivers>();
              }
              if (this.config.RaceMode != Race.RaceMode.Free && (this.config.RaceMode == Race.RaceMode.Laps || this.config.RaceMode == Race.RaceMode.Quick || this.config.RaceMode == Race.RaceMode.Maddness) && this.race.Drivers[index].Laps == this.config.Laps) {
                // The race ends once finished cars reach the number of non-disqualified drivers.
                // For example, 4 drivers with 1 disqualified need 3 finished.
                if (finishedCars >= this.race.Drivers.Count<Drivers>((Func<Drivers, bool>) (d => !d.Descalificado))) {
                  List<DriverResult> driversResult = new List<DriverResult>();
                  foreach (Drivers driver in this.race.Drivers) {
                    driversResult.Add(new DriverResult() {
                      Name = driver.Name,
                      CarName = driver.SelectedCar.Nombre,
                      BestLap = driver.BestLap,
                      Position = driver.Index
                    });
                    // Fastest laps are stored for non-guest drivers, and phantoms are switched to
                    // AUTO (if `PhantomAuto` is on) and FRENO 100.
                    if (!driver.Invitado)
                      await this.InsertFastestLap(driver);
                    if (driver.Phantom) {
                      if (this.appGlobalSettings.PhantomAuto)
                        await BluetoothManager.Write(driver.carid, "AUTO", "1");
                      await BluetoothManager.Write(driver.carid, "FRENO", "100");
                    }
                  }
                  this.race.SafetyCarDeployed = false;
                  // Any exception while storing driver stats is caught here so that the rest of
                  // the finalisation still runs. App drivers need a non-empty `AppID` to be
                  // stored.
                  try {
                    DriverStatsController controller = new DriverStatsController();
                    foreach (Drivers driver in this.race.Drivers) {
                      if (!driver.Invitado) {
                        if (!driver.App)
                          await controller.Insert(new DriverStatsDB() {
                            DriverID = driver.ID,
                            Position = driver.Index,
                            Stops = driver.Stops,
                            Laps = driver.Laps
                          });
                        else if (!string.IsNullOrEmpty(driver.AppID))
                          await controller.Insert(new DriverStatsDB() {
                            DriverID = driver.ID,
                            Position = driver.Index,
                            Stops = driver.Stops,
                            Laps = driver.Laps
                          });
                      }
                    }
                  }
                  catch (Exception ex) {
                  }
                  // Music volume is set to `MusicVolume` / 10, for example 7 gives 0.7.
                  if (this.appGlobalSettings.BackgroundMusic)
                    AudioService.SetVolume((float) this.appGlobalSettings.MusicVolume / 10f);
                  // Setting `final` makes the cap check at the top drop every later crossing.
                  this.final = true;
                  this.raceStarted = false;
                }
                else if (this.race.Drivers[index].Phantom) {
                  if (this.appGlobalSettings.PhantomAuto)
                    await BluetoothManager.WriteCarSetting(this.race.Drivers[index], "AUTO", "1");
                  await BluetoothManager.WriteCarSetting(this.race.Drivers[index], "FRENO", "100");
                }
              }
              MainThread.BeginInvokeOnMainThread((Action) (() => {
                // Announcements for the leader outside Time and Classification: the last-lap
                // speech at `Laps` - 1, and otherwise a remaining-laps count every 5 laps. With 20
                // laps, laps 5, 10 and 15 announce 15, 10 and 5, and lap 19 gives the last-lap
                // speech.
                if (!this.final && this.config.RaceMode != Race.RaceMode.Time && !this.final && this.config.RaceMode != Race.RaceMode.Classification && this.race.Drivers[index].Index == 1) {
                  if (this.race.Drivers[index].Laps == this.config.Laps - 1) {
                    if (this.appGlobalSettings.SoundUltimaVuelta)
                      this.Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerViewModel_3", true));
                  }
                  else if (this.config.Laps - this.race.Drivers[index].Laps > 0 && this.race.Drivers[index].Laps != 0 && this.race.Drivers[index].Laps != this.config.Laps - 1 && this.race.Drivers[index].Laps % 5 == 0)
                    this.Text2Speech(string.Format(ResourceManagerHelper.GetTranslation("RaceManagerPage_56", true), (object) (this.config.Laps - this.race.Drivers[index].Laps)));
                }
                // The lap counter shows the leader's laps in Free mode, and "laps/total" such as
                // "7/20" in modes other than Time, FormulaE and Classification.
                if (this.config.RaceMode == Race.RaceMode.Free) {
                  this.txtVueltas.Text = orderedList[0].Laps.ToString();
                  this.widgetMaster.Update(SyneDex.Entities.WidgetType.CurrentLap);
                }
                else if (this.config.RaceMode != Race.RaceMode.Time && this.config.RaceMode != Race.RaceMode.FormulaE && this.config.RaceMode != Race.RaceMode.Classification) {
                  this.txtVueltas.Text = string.Format("{0}/{1}", (object) orderedList[0].Laps.ToString(), (object) this.config.Laps.ToString());
                  this.widgetMaster.Update(SyneDex.Entities.WidgetType.CurrentLap);
                }
                // The buttons and car statistics below run only once the race is final.
                if (!this.final)
                  return;
                this.btnRestart.IsVisible = true;
                this.btnFinalize.IsVisible = false;
                this.btnResult.IsVisible = true;
                // Car records are updated in the background without being awaited. Winners get one
                // more victory, stops are added, and distance grows by length × laps / 100000, so
                // 1500 × 20 gives 0.3. Statistics are sent afterwards.
                Task.Run((Func<Task>) (async () => {
                  CarController carController = new CarController();
                  foreach (Drivers driver in this.race.Drivers) {
                    CarDB carDb = await carController.Get(driver.SelectedCar.ID);
                    carDb.Victory = driver.Winner ? carDb.Victory + 1 : carDb.Victory;
                    carDb.Stops = carDb.Stops + driver.Stops;
                    if (this.selectedTrack != null)
                      carDb.KilometrosRecorridos = carDb.KilometrosRecorridos + this.selectedTrack.Lenght * (double) driver.Laps / 100000.0;
                    await carController.Update(carDb);
                  }
                  await this.SendStatistics();
                }));
              }));
            }
          }
        }
      }
      catch (Exception ex) {
      }
    }
  }
}
