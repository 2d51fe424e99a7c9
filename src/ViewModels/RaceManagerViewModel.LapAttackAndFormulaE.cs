/*
 * Handles one timing reading per call for two race modes, taking the car, time and gate code from
 * the shared fields coche, tiempo and pista, which must be set before the call. Each handler finds
 * the driver by car id and treats its first crossing as a start reference. On later crossings it
 * derives the lap time from LastLap, updates driver and race bests, re-ranks ListData and copies
 * the result into the driver's occuppedLines row. Lap attack also stops the slowest active car on
 * every tenth lap of the leader and declares a winner; Formula E uses gate "I" to trigger a boost
 * and announces lead changes.
 */
using System.Globalization;
using Evvilio.Clases;
using Evvilio.Clases.Yeelight;
using Evvilio.Controls;
using Evvilio.Models;
using Evvilio.Platform.Services;
using Evvilio.Services;
using Evvilio.Utils;
using SyneDex.Entities;

namespace Evvilio.ViewModels;

public partial class RaceManagerViewModel : RaceManagerBase
{
	/// <summary>
	/// Lap-attack handler; it only acts when a driver's carid equals coche, so readings from cars
	/// not in the race change nothing.
	/// </summary>
	private async void LapAttackGameMode(string msg)
	{
		try
		{
			if (race.Drivers.Where(d => d.carid == coche).Count() > 0)
			{
				var driverindex = race.Drivers.IndexOf(race.Drivers.Where(d => d.carid == coche).First());

				// The es-ES culture reads a comma as the decimal separator, so "20,5" becomes
				// 20.5; a malformed time throws and ends in the empty catch.
				var actualTime = double.Parse(tiempo,
					new CultureInfo("es-ES"));

				await checkPhantom(race.Drivers[driverindex]);

				// final is captured before this reading so the code can tell whether this reading
				// decided the race, and so elimination is skipped once the race was already
				// decided.
				var alreadyFinal = final;

				// LastLap of zero means the car has not crossed yet; the else branch only records
				// a start reference.
				if (race.Drivers[driverindex].LastLap != 0)
				{
					// In this mode a later reading at gate "I" is ignored and leaves all state
					// unchanged.
					if (pista != "I")
					{
						//Si el tiempo es inferior al minimo personalizado salimos
						if (actualTime - race.Drivers[driverindex].LastLap < appGlobalSettings.LapMinimalTime)
							return;

						if (race.Drivers[driverindex].SelectedCar.Sound != 0)
							AudioService.PlayAudioFile(race.Drivers[driverindex].SelectedCar.Sound.ParseSound());

						race.Drivers[driverindex].Laps = race.Drivers[driverindex].Laps + 1;

						race.Drivers[driverindex].LapsShow = race.Drivers[driverindex].Laps.ToString();

						// Lap time is the reading minus the previous crossing: LastLap 12,5 and
						// tiempo "20,0" give 7.5. A lap shorter than LapMinimalTime returns above
						// without moving LastLap, so the next reading is still measured from the
						// older crossing.
						race.Drivers[driverindex].AllLapsTimes += actualTime - race.Drivers[driverindex].LastLap;
						race.Drivers[driverindex].LastLapShow = actualTime - race.Drivers[driverindex].LastLap;
						race.Drivers[driverindex].LastLapShowFormatted =
							race.Drivers[driverindex].LastLapShow.DateFromDouble();

						// Box marks laps completed through gate "O".
						race.Drivers[driverindex].LapsTime.Add(new Lap()
						{
							Index = race.Drivers[driverindex].Laps,
							Time = actualTime - race.Drivers[driverindex].LastLap,
							Box = pista == "O" ? true : false
						});

						//Calculo de la velocidad
						if (selectedTrack != null && selectedTrack.Lenght != 0)
						{
							// Speed is track length divided by 100, then by the lap time: a length
							// of 1500 and a 7.5 lap give 15 / 7.5 = 2.
							race.Drivers[driverindex].Speed = ((selectedTrack.Lenght / 100) /
							                                   race.Drivers[driverindex].LastLapShow);
						}

						// A BestLap of zero means no lap has been completed yet, so the first lap
						// always sets it.
						if (race.Drivers[driverindex].BestLap == 0)
						{
							race.Drivers[driverindex].BestLap = actualTime - race.Drivers[driverindex].LastLap;
							race.Drivers[driverindex].BestLapShowFormatted =
								race.Drivers[driverindex].BestLap.DateFromDouble();
						}
						else if (actualTime - race.Drivers[driverindex].LastLap < race.Drivers[driverindex].BestLap)
						{
							race.Drivers[driverindex].BestLap = actualTime - race.Drivers[driverindex].LastLap;
							race.Drivers[driverindex].BestLapShowFormatted =
								race.Drivers[driverindex].BestLap.DateFromDouble();
						}


						if (actualTime - race.Drivers[driverindex].LastLap < race.FastestLap)
						{
							race.FastestLap = actualTime - race.Drivers[driverindex].LastLap;
							race.FastestLapShow = race.FastestLap;
							race.FastestLapShowFormatted = race.FastestLap.DateFromDouble();
							race.Events.Add(new RaceEvent()
							{
								Date = race.RaceTimer, Type = raceEventType.FastestLap,
								Driver = race.Drivers[driverindex].Name
							});
							widgetMaster.Update(WidgetType.BestLap);

							if (appGlobalSettings.SoundVueltaRapida)
								Text2Speech(string.Format(Helper.ResourceManagerHelper.GetTranslation("RaceManagerViewModel_5", true),
									race.Drivers[driverindex].Name));
						}


						// LastLap is overwritten only after every lap-time calculation above,
						// because each of them reads the previous value.
						race.Drivers[driverindex].LastLap = actualTime;
						race.Drivers[driverindex].lastlapTimeSpan = DateTime.UtcNow.Ticks;

						if (selectedTrack != null && selectedTrack.Lenght != 0)
						{
							race.Drivers[driverindex].Speed = ((selectedTrack.Lenght / 100) /
							                                   race.Drivers[driverindex].LastLapShow);
						}

						// Ranking puts more laps first and breaks ties by the earlier crossing
						// tick. Of two drivers on 5 laps, the one whose lastlapTimeSpan is smaller
						// ranks ahead.
						var orderedList = ListData.OrderByDescending(d => d.Laps).ThenBy(v => v.lastlapTimeSpan).ToList();

						int index = 1;

						foreach (var item in orderedList)
						{
							item.Index = index;
							index++;
						}

						idj.DataSource.Refresh();

						// occuppedLines rows are keyed by car id in column 0. Columns 1 to 4
						// receive the gate, the raw time string, the position and the lap count.
						var lines = occuppedLines.Where(d => d[0] == race.Drivers[driverindex].carid);

						if (lines.Count() > 0)
						{
							lines.First()[1] = pista;
							lines.First()[2] = tiempo;
							lines.First()[3] = race.Drivers[driverindex].Index.ToString();
							lines.First()[4] = race.Drivers[driverindex].Laps.ToString();
						}

						if (race.Drivers[driverindex].Phantom && config.IACross &&
						    config.RaceMode != Race.RaceMode.Classic)
						{
							await PhantomChangeLineManager(race.Drivers[driverindex]);
						}


						// Elimination only runs on the leader's own crossings and stops once final
						// was already set.
						if (race.Drivers[driverindex] == orderedList.First() && !alreadyFinal)
						{
							foreach (var item in orderedList)
							{
								if (item.Active)
									item.Message = string.Empty;
							}

							// Every tenth lap of the leader, for example laps 10, 20 and 30, the
							// last active car in the ranking is stopped.
							if (race.Drivers[driverindex].Laps % 10 == 0)
							{
								Drivers car;
								// With two or fewer active cars, this removal decides the race.
								// With three active cars on lap 20, one is stopped and the race
								// continues; the next tenth lap then ends it.
								if (orderedList.Where(d => d.Active).Count() <= 2)
								{
									car = orderedList.Where(d => d.Active).Last();

									final = true;

									if (appGlobalSettings.BackgroundMusic)
									{
										AudioService.SetVolume(appGlobalSettings.MusicVolume / 10f);
									}

									// The removed car gets speed 30 and is marked inactive before
									// the STOP command goes over Bluetooth.
									car.currentSpeed = 30;
									car.Active = false;
									await BluetoothManager.Write(car.carid, "STOP", "");
									await SendStatistics();

									if (appGlobalSettings.SoundEspeciales)
										Text2Speech(string.Format(Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_01", true),
											car.Name));
									car.Message = Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_02", false);
								}
								else
								{
									car = orderedList.Where(d => d.Active).Last();
									car.currentSpeed = 30;
									car.Active = false;
									await BluetoothManager.Write(car.carid, "STOP", "");

									if (appGlobalSettings.SoundEspeciales)
										Text2Speech(string.Format(Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_01", true),
											car.Name));
									car.Message = Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_02", false);
								}
							}
							else
							{
								// On other laps, the last active car only receives the warning
								// message.
								orderedList.Where(d => d.Active).Last().Message =
									Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_03", false);
							}
						}

						// decided is true only on the reading that switched final from false to
						// true, so the winner handling below runs once.
						var decided = final && !alreadyFinal;
						// Winner handling and the lap counter run on the main thread because they
						// change visible controls.
						MainThread.BeginInvokeOnMainThread(() =>
						{
							if (decided)
							{
								if (appGlobalSettings.SoundGanador)
									Text2Speech(string.Format(Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_05", true),
										orderedList.First().Name));

								orderedList.First().Message = Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_04", false);
								race.Events.Add(new RaceEvent()
								{
									Date = race.RaceTimer, Type = raceEventType.Winner,
									Driver = orderedList.First().Name
								});
								btnRestart.IsVisible = true;
								btnFinalize.IsVisible = false;
								btnResult.IsVisible = true;

								//Guardar en BBDD estadisticas actualizar
								Task.Run(async () =>
								{
									var carController = new Models.Database.CarController();

									foreach (var driver in race.Drivers)
									{
										var car = await carController.Get(driver.SelectedCar.ID);
										car.Victory = driver.Winner ? car.Victory + 1 : car.Victory;
										car.VictorySpecial = driver.Winner ? car.VictorySpecial + 1 : car.VictorySpecial;
										car.Stops = car.Stops + driver.Stops;
										if (selectedTrack != null)
										{
											car.KilometrosRecorridos =
												car.KilometrosRecorridos + (selectedTrack.Lenght * driver.Laps) / 100000;
										}

										await carController.Update(car);
									}

									await SendStatistics();
								});
							}

							// The lap counter shows the leader's laps over the configured total,
							// e.g. "12/30".
							txtVueltas.Text = $"{orderedList[0].Laps.ToString()}/{config.Laps.ToString()}";
							widgetMaster.Update(WidgetType.CurrentLap);
						});
					}
				}
				else
				{
					// The first crossing sets the timing reference and the tie-break tick without
					// counting a lap.
					race.Drivers[driverindex].LastLap = actualTime;
					race.Drivers[driverindex].lastlapTimeSpan = DateTime.UtcNow.Ticks;
					YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnFirstLap);
				}
			}
		}
		catch (Exception ex)
		{
		}
	}

	/// <summary>
	/// Formula E handler; it ignores readings with an empty tiempo or an unknown car.
	/// </summary>
	private async void FormulaEGameMode(string msg)
	{
		try
		{
			if (race.Drivers.Where(d => d.carid == coche).Count() > 0 && !string.IsNullOrEmpty(tiempo))
			{
				var driverindex = race.Drivers.IndexOf(race.Drivers.Where(d => d.carid == coche).First());

				// The first character of msg is appended to tiempo, which lengthens the shared
				// string: "20,4" plus "7" parses as 20.47, and the longer string is what is later
				// stored in occuppedLines.
				var lastcharacter = msg.Substring(0, 1);
				tiempo = tiempo + lastcharacter;

				var actualTime = double.Parse(tiempo,
					new CultureInfo("es-ES"));

				await checkPhantom(race.Drivers[driverindex]);

				// Once final is set, readings change nothing in this mode.
				if (!final)
				{
					if (race.Drivers[driverindex].LastLap != 0)
					{
						// Gate "I" goes to the boost branch below instead of counting a lap.
						if (pista != "I")
						{
							//Si el tiempo es inferior al minimo personalizado salimos
							if (actualTime - race.Drivers[driverindex].LastLap < appGlobalSettings.LapMinimalTime)
								return;

							if (race.Drivers[driverindex].SelectedCar.Sound != 0)
								AudioService.PlayAudioFile(race.Drivers[driverindex].SelectedCar.Sound.ParseSound());

							race.Drivers[driverindex].Laps = race.Drivers[driverindex].Laps + 1;

							race.Drivers[driverindex].LapsShow = race.Drivers[driverindex].Laps.ToString();

							race.Drivers[driverindex].AllLapsTimes += actualTime - race.Drivers[driverindex].LastLap;
							race.Drivers[driverindex].LastLapShow = actualTime - race.Drivers[driverindex].LastLap;
							race.Drivers[driverindex].LastLapShowFormatted =
								race.Drivers[driverindex].LastLapShow.DateFromDouble();

							race.Drivers[driverindex].LapsTime.Add(new Lap()
							{
								Index = race.Drivers[driverindex].Laps,
								Time = actualTime - race.Drivers[driverindex].LastLap,
								Box = pista == "O" ? true : false
							});

							//Calculo de la velocidad
							if (selectedTrack != null && selectedTrack.Lenght != 0)
							{
								race.Drivers[driverindex].Speed = ((selectedTrack.Lenght / 100) /
								                                   race.Drivers[driverindex].LastLapShow);
							}

							if (race.Drivers[driverindex].BestLap == 0)
							{
								race.Drivers[driverindex].BestLap = actualTime - race.Drivers[driverindex].LastLap;
								race.Drivers[driverindex].BestLapShowFormatted =
									race.Drivers[driverindex].BestLap.DateFromDouble();
							}
							else if (actualTime - race.Drivers[driverindex].LastLap < race.Drivers[driverindex].BestLap)
							{
								race.Drivers[driverindex].BestLap = actualTime - race.Drivers[driverindex].LastLap;
								race.Drivers[driverindex].BestLapShowFormatted =
									race.Drivers[driverindex].BestLap.DateFromDouble();
							}


							if (actualTime - race.Drivers[driverindex].LastLap < race.FastestLap)
							{
								race.FastestLap = actualTime - race.Drivers[driverindex].LastLap;
								race.FastestLapShow = race.FastestLap;
								race.FastestLapShowFormatted = race.FastestLap.DateFromDouble();
								race.Events.Add(new RaceEvent()
								{
									Date = race.RaceTimer, Type = raceEventType.FastestLap,
									Driver = race.Drivers[driverindex].Name
								});
								widgetMaster.Update(WidgetType.BestLap);

								if (appGlobalSettings.SoundVueltaRapida)
									Text2Speech(string.Format(Helper.ResourceManagerHelper.GetTranslation("RaceManagerViewModel_5", true),
										race.Drivers[driverindex].Name));
							}


							race.Drivers[driverindex].LastLap = actualTime;
							race.Drivers[driverindex].lastlapTimeSpan = DateTime.UtcNow.Ticks;

							var orderedList = ListData.OrderByDescending(d => d.Laps).ThenBy(v => v.lastlapTimeSpan).ToList();
							// The position before re-ranking is kept as a string so it can be
							// compared after the new Index is assigned.
							var previousIndex = race.Drivers[driverindex].Index.ToString();

							// Counting from 0 and storing index + 1 gives the same 1-based
							// positions as the lap-attack loop.
							int index = 0;

							object lockObject = new object();

							foreach (var item in orderedList)
							{
								lock (lockObject)
								{
									item.Index = index + 1;
									index++;
								}
							}

							idj.DataSource.Refresh();

							var lines = occuppedLines.Where(d => d[0] == race.Drivers[driverindex].carid);

							if (lines.Count() > 0)
							{
								lines.First()[1] = pista;
								lines.First()[2] = tiempo;
								lines.First()[3] = race.Drivers[driverindex].Index.ToString();
								lines.First()[4] = race.Drivers[driverindex].Laps.ToString();
							}

							if (race.Drivers[driverindex].Phantom && config.IACross &&
							    config.RaceMode != Race.RaceMode.Classic)
							{
								await PhantomChangeLineManager(race.Drivers[driverindex]);
							}


							// The lead-change message is spoken only when the driver is now first
							// and was not first before.
							if (race.Drivers[driverindex].Index == 1)
							{
								if (previousIndex != race.Drivers[driverindex].Index.ToString() &&
								    appGlobalSettings.SoundCambioLider)
								{
									Text2Speech(
										$"{race.Drivers[driverindex].Name} {Helper.ResourceManagerHelper.GetTranslation("RaceManagerViewModel_6", true)}");
								}
							}
						}
						else
						{
							// A boost is granted at most twice per driver, never to a phantom car,
							// and not while one is active.
							if (!race.Drivers[driverindex].Phantom && race.Drivers[driverindex].NumberOfTimesBoostActivated < 2 &&
							    !race.Drivers[driverindex].IsBoostActive)
							{
								race.Drivers[driverindex].IsBoostActive = true;
								race.Drivers[driverindex].NumberOfTimesBoostActivated =
									race.Drivers[driverindex].NumberOfTimesBoostActivated + 1;
								// CurrentTimeBoost holds one minute past DateTime.MinValue.
								race.Drivers[driverindex].CurrentTimeBoost = DateTime.MinValue.AddMinutes(1);
								if (!race.Drivers[driverindex].Junior)
								{
									// Non-junior drivers jump to speed 100; junior drivers get 10
									// added to their current speed.
									race.Drivers[driverindex].currentSpeed = 100;
								}
								else
								{
									race.Drivers[driverindex].currentSpeed = race.Drivers[driverindex].currentSpeed + 10;
								}

								FormulaEAddBoost(race.Drivers[driverindex]);
								AudioService.PlayAudioFile("boost");

								if (appGlobalSettings.SoundEspeciales)
									Text2Speech(
										$"{race.Drivers[driverindex].Name} {Helper.ResourceManagerHelper.GetTranslation("FormulaEViewModel_01", true)}");
							}

							// The light event fires on every gate "I" reading, whether or not a
							// boost was granted, and depends only on whether PitList has entries.
							if (PitList.Count > 0)
							{
								YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnBox);
							}
							else
							{
								YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnBoxEmpty);
							}
						}
					}
					else
					{
						// The first crossing only sets the timing reference, as in lap attack.
						race.Drivers[driverindex].LastLap = actualTime;
						race.Drivers[driverindex].lastlapTimeSpan = DateTime.UtcNow.Ticks;
						YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnFirstLap);
					}
				}
			}
		}
		catch (Exception ex)
		{
		}
	}
}
