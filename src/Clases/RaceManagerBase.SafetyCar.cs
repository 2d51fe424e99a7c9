/*
 * Handles the race manager's reactions to the Bluetooth link going up or down, to lap and status
 * messages from it, and to the caution procedures: virtual safety car, phantom safety car and red
 * flag. Incoming lap messages are dropped while racePaused is set; a disconnect and a red flag set
 * it, and a reconnect or the end of the red-flag countdown clears it. Caution state is kept in
 * race.SafetyCarDeployed, race.RedFlagDeployed, AccidentTypeDeployed and the safety* fields, which
 * the deploy paths reset and OnEndSafetyCarEventHandler clears. Caution changes are sent to the
 * cars through BluetoothManager.WriteCarSetting, logged in race.Events and shown through the start
 * and end buttons on the main thread. Tyre changes from the pits rebuild a driver's speed and
 * brake values and write them back to the car.
 */
using CommunityToolkit.Maui.Views;
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Clases;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views;
using SyneDex.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Evvilio.Clases {
    public abstract partial class RaceManagerBase : BaseViewModel<Drivers> {

        // Subscirbre Servicios
        private void BluetoothConnected(object sender, string value) {
            ((Race)Data).Connected = true;
            // Vaciamos cola
            BluetoothManager.ClearQueue();

            // Simular un delay de 5 segundos
            _ = Task.Run(async () => {
                await Task.Delay(5000);
            });

            // Clearing racePaused lets OnNewBLMessage and OnAnalogicLap process messages again.
            // The queue has already been emptied above by this point.
            racePaused = false;
            ((Race)Data).DismissMessage();
            // Only analog setups get a reconnect snackbar. The call is wrapped in
            // InvokeOnMainThreadAsync so the UI work runs on the main thread whatever thread
            // raised the event.
            if(isAnalogic)
                MainThread.InvokeOnMainThreadAsync(async () => {
                    await SnackBarHelper.Show(Context, ResourceManagerHelper.GetTranslation("RaceManagerViewModel_12"), 5, false);
                });
        }
        /// <summary>
        /// Marks the link as down and pauses the race, so lap messages are ignored until
        /// BluetoothConnected clears racePaused. The LastLap value of each driver is reset to 0.
        /// </summary>
        private void BluetoothDisconnected(object sender, bool e) {
            ((Race)Data).Connected = false;
            racePaused = true;
            foreach (Drivers item in race.Drivers) {
                item.LastLap = 0;
            }
            // The message shown to the user depends on whether the setup is digital or analog.
            if (!isAnalogic) 
                ((Race)Data).SetMessageVisible(ResourceManagerHelper.GetTranslation("RaceManagerBase_1"));
            else
                ((Race)Data).SetMessageVisible(ResourceManagerHelper.GetTranslation("RaceManagerBase_22"));
        }

        /// <summary>
        /// Analog laps reach ProcessMessageAnalogic only while the race is not paused. Any
        /// exception thrown during processing is swallowed here.
        /// </summary>
        private void OnAnalogicLap(object sender, NewLapAnalogic lap) {
            try {
                if (!racePaused)
                    ProcessMessageAnalogic(lap);
            } catch(Exception) {}
        }

        /// <summary>
        /// Handles each text message from the Bluetooth link. Messages are matched by substring, so
        /// one message can enter more than one of the blocks below, and each block is checked on
        /// its own.
        /// </summary>
        private void OnNewBLMessage(object sender, string msg) {
            try {
                // Si carrera pausada salimos
                if (racePaused)
                    return;

                string msgcut = String.Empty;

                // A message such as "&PRESENTO 12\r\n" is cut down to "12", and that value is
                // looked up as a car.
                if (msg.Contains("PRESENTO")) {
                    // El DIGITAL esta encendido
                    msgcut = msg.Replace("&PRESENTO ", "").Replace("\r\n","");
                    // The lookup, the snackbar and the flag update run on the main thread without
                    // being awaited, so the rest of this method goes on at once.
                    MainThread.InvokeOnMainThreadAsync(async()=> {
                        CarController carController = new();
                        var find = await carController.Get(msgcut);

                        
                        CarDB ctrl = find;
                        if(ctrl != null) {
                            await SnackBarHelper.Show(Context, string.Format((ResourceManagerHelper.GetTranslation("RaceManagerPage_61")), ctrl.Nombre), 5, false);
                        } else {
                            await SnackBarHelper.Show(Context, ResourceManagerHelper.GetTranslation("RaceManagerPage_63"), 5, false);
                        }

                        // If the car belongs to the first driver found with it and that driver is
                        // the phantom safety car, safetyCarControllerActivated records that its
                        // controller came on.
                        var found = race.Drivers.Where(d => d.SelectedCar.ID == ctrl.ID);
                        if (found.Count() > 0 && found.First().PhantomSafetyCar) {
                            safetyCarControllerActivated = true;
                        }
                    });
                }
                // Mirrors the PRESENTO block for a controller switching off, and clears
                // safetyCarControllerActivated for the phantom safety car.
                if (msg.Contains("APAGADO")) {
                    // El DIGITAL se apaga
                    msgcut = msg.Replace("&APAGADO ", "").Replace("\r\n", "");
                    MainThread.InvokeOnMainThreadAsync(async () => {
                        CarController carController = new();
                        var find = await carController.Get(msgcut);

                        
                        CarDB ctrl = find;
                        if(ctrl != null) {
                            await SnackBarHelper.Show(Context, string.Format((ResourceManagerHelper.GetTranslation("RaceManagerPage_62")), ctrl.Nombre), 5, false);
                        } else {
                            await SnackBarHelper.Show(Context, ResourceManagerHelper.GetTranslation("RaceManagerPage_64"), 5, false);
                        }
                        var found = race.Drivers.Where(d => d.SelectedCar.ID == ctrl.ID);
                        if (found.Count() > 0 && found.First().PhantomSafetyCar) {
                            safetyCarControllerActivated = false;
                        }
                    });
                }
                // Before the start (and not after the final), or while the start sequence runs, a
                // car that reports APAGADO is taken off the grid.
                if ((!raceStarted && !final) || raceStarting) {

                    if (msg.Contains("APAGADO")) {
                        // msg itself is overwritten here, so the lap checks below see only the
                        // stripped id. For example, "&APAGADO 7\r\n" becomes "7", which is neither
                        // "&VUEL" nor three characters long, so it is not processed further.
                        msg = msg.Replace("&APAGADO ", "").Replace("\r\n", "");
                        

                        // ToList copies the matches first, so removing items from race.Drivers
                        // inside the loop does not invalidate the enumeration.
                        foreach (var item in race.Drivers.Where(d => d.carid == msg).ToList()) {
                            if(item != null) {
                                // Borramos el coche de la parrilla
                                ListData.Remove(item);
                                race.Drivers.Remove(item);
                                if(race.Drivers.Count() == 0) {
                                    race.EmptyList = true;
                                }
                                idj.DataSource.Refresh();
                            }
                        }


                        // In LapAttack mode the lap count is 10 per remaining driver minus 10. For
                        // example, 3 drivers give 20 laps, 1 driver gives 0, and an empty grid is
                        // set to 0 explicitly. The count is then shown in txtVueltas and in the
                        // lap widget.
                        if(config.RaceMode == Race.RaceMode.LapAttack) {
                            if (race.Drivers.Count() > 0) {
                                config.Laps = (race.Drivers.Count() * 10) - 10;
                            } else {
                                config.Laps = 0;
                            }
                            txtVueltas.Text = (config.Laps).ToString();
                            widgetMaster.Update(WidgetType.CurrentLap);
                        }
                    }
                }

                // Lap messages are processed unless the race has reached its final, with an
                // exception made for the start sequence.
                if (!final || raceStarting) {                    
                    if (msg.Contains("&VUEL")) {
                        ProcessMessage(msg);
                    } else {
                        int value;
                        // Messages without "&VUEL" still reach ProcessMessage when they are
                        // exactly three characters long and start with a digit. For example, "3AB"
                        // passes, while "A12" and "12" do not.
                        if (msg.Length == 3 && int.TryParse(msg.Substring(0, 1), out value)) {
                            ProcessMessage(msg);
                        }
                        
                    }
                }
            }catch(Exception) { }
        }


        /// <summary>
        /// value is compared with each driver's IP. A virtual safety car is deployed only when none
        /// is already out and config.SafetyCar is on.
        /// </summary>
        private async void OnSafetyCarEventHandler(object sender, string value) {
            // Si estamos en safety car no puede comprobar mas patinazos
            if(race.SafetyCarDeployed == false && config.SafetyCar == true) {
                // Resets the safety-car progress fields, so that values from an earlier run do not
                // reach the SafetyCarEndRun polling timer.
                safetyCarStartLap = 0;
                safetyEntryPitCalled = false;
                safetyBackToPit = false;

                // Si esta habilitado el DFQ
                if(config.SafetyDQF != 0) {
                    // Disqualification check. With SafetyDQF set to 2, the first matching driver's
                    // first two calls raise SafetyCarCalls to 1 and then 2, and the third call
                    // disqualifies the driver. A SafetyDQF of 0 turns the check off.
                    IEnumerable<Drivers> found = race.Drivers.Where(d => d.IP == value);
                    if (found is not null) {
                        if (found.Count() > 0) {
                            // DFQ
                            if (found.First().SafetyCarCalls >= config.SafetyDQF) {
                                found.First().Descalificado = true;
                                found.First().PitBoxSpeedPenalty = true;
                                found.First().Message = "DQF";
                                // The disqualified car is sent STOP, and the early return means
                                // this call deploys no caution.
                                await BluetoothManager.WriteCarSetting(found.First(), "STOP", "");
                                if (appGlobalSettings.SoundVSC)
                                    Text2Speech($"{found.First().Name} {ResourceManagerHelper.GetTranslation("RaceManagerViewModel_7", true)}");
                                // end
                                return;
                            } else {
                                // Below the limit, the count goes up and the caution goes ahead.
                                found.First().SafetyCarCalls++;
                            }
                        }
                    }
                }
                



                // Sends the phantom safety car out, if one exists and BluetoothManager.hasPIT is
                // set.
                await SafetyCarStartRun();

                race.Events.Add(new RaceEvent() {
                    Date = race.RaceTimer,
                    Type = raceEventType.VSC
                });

                foreach (Drivers d in race.Drivers.Where(d => !d.Descalificado)) {
                    if (d.Phantom == false) {
                        // Comprobamos que no este el safety activado, porque si no, no hacemos nada
                        if(race.Drivers.Where(x => x.PhantomSafetyCar == true).Count() <= 0) {
                            // When VSCSettings is 0 the car is sent MOTO with 5; any other value
                            // sends STOP.
                            if (config.VSCSettings == 0)
                                await BluetoothManager.WriteCarSetting(d, "MOTO", "5");
                            else
                                await BluetoothManager.WriteCarSetting(d, "STOP", "");
                        }
                    } else {
                        if (!d.PhantomSafetyCar) {
                            if (config.VSCSettings == 0) {
                                // Phantom brake at 80 % of its speed, sent as a negative number. A
                                // speed of 60 gives 48, then 52, then "-52". Convert.ToInt32
                                // rounds to the nearest even number, so a speed of 62 gives 49.6,
                                // rounded to 50, then "-50".
                                int speed = (100 - (Convert.ToInt32(Convert.ToInt32(d.SelectedPhantom.speed) * 0.8))) * -1;
                                string txtSpeed = speed.ToString();
                                await BluetoothManager.WriteCarSetting(d, "FRENO", txtSpeed);
                            } else {
                                await BluetoothManager.WriteCarSetting(d, "FRENO", "100");
                            }
                        }
                    }
                }
                if(appGlobalSettings.SoundVSC)
                    Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerBase_2", true));

                race.Events.Add(new RaceEvent() {
                    Date = race.RaceTimer,
                    Type = raceEventType.VSC
                });

                // Once set, further calls do nothing until OnEndSafetyCarEventHandler clears
                // SafetyCarDeployed. The buttons swap on the main thread.
                race.SafetyCarDeployed = true;
                MainThread.BeginInvokeOnMainThread(() => { btnSafetyCarStart.IsVisible = false; btnSafetyCarEnd.IsVisible = true; });
            }
        }


        #region commands
        /// <summary>
        /// Toggles the red flag: the first call stops the race, and the next call runs a light
        /// countdown and restarts it. It is ignored after the final, and while the race is paused
        /// for another reason (such as a disconnect), unless a red flag is already out so that it
        /// can still be lifted.
        /// </summary>
        private async Task _RedFlagCommand() {
            if (final || (racePaused && race.RedFlagDeployed == false))
                return;

            if (race.RedFlagDeployed == false) {
                if (appGlobalSettings.SoundVSC) {
                    Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerPage_57", true));
                }

                race.Events.Add(new RaceEvent() {
                    Date = race.RaceTimer,
                    Type = raceEventType.RedFlag
                });

                // Pausing makes OnNewBLMessage and OnAnalogicLap drop lap messages while the flag
                // is out.
                racePaused = true;

                Yeelight.YeelightEvents.OnLightEvent?.Invoke("", Yeelight.YeelightEventsEnum.OnRedLight);

                // Every real car gets MOTO 5 whatever VSCSettings is, and every phantom except the
                // safety car gets FRENO 100.
                foreach (Drivers d in race.Drivers.Where(d => !d.Descalificado)) {
                    if (d.Phantom == false) {
                        await BluetoothManager.WriteCarSetting(d, "MOTO", "5");
                    } else {
                        if (d.PhantomSafetyCar == false) {
                            string txtSpeed = "100";
                            await BluetoothManager.WriteCarSetting(d, "FRENO", txtSpeed);
                        }
                    }
                }
                race.RedFlagDeployed = true;
                MainThread.BeginInvokeOnMainThread(() => {
                    btnEndRedFlag.IsVisible = true;
                    btnSafetyCarStart.IsVisible = false;
                });
            } else {
                // Starts the restart countdown from 0 with the light image visible.
                imgSemaforo.Stop();
                semaforoPosi = 0;
                stackSemaforo.IsVisible = true;


                race.Events.Add(new RaceEvent() {
                    Date = race.RaceTimer,
                    Type = raceEventType.EndRedFlag
                });

                // A one-second timer drives the countdown. On tick 1 the image animation starts,
                // on tick 4 the flag is cleared and the cars are released, and on tick 6 the
                // countdown UI is hidden. The timer repeats while semaforoPosi is below 8.
                Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(1), () => {
                    MainThread.BeginInvokeOnMainThread(async () => {
                        semaforoPosi++;
                        switch (semaforoPosi) {
                            case 1:
                                imgSemaforo.Play();
                                break;
                            case 4:
                                race.RedFlagDeployed = false;
                                // The race resumes on tick 4, about four seconds after the flag is
                                // lifted.
                                racePaused = false;

                                Yeelight.YeelightEvents.OnLightEvent?.Invoke("", Yeelight.YeelightEventsEnum.OnGreenLight);

                               
                                
                                foreach (Drivers d in race.Drivers.Where(d => !d.Descalificado)) {
                                    if (d.Phantom == false) {
                                        // Real cars are set back to MOTO 100.
                                        await BluetoothManager.WriteCarSetting(d, "MOTO", "100");
                                    } else {
                                        // Si no esta en safety car, porque en safety car no tiene el freno asi....
                                        if (!d.PhantomSafetyCar) {
                                            // Restores the phantom's brake from its full speed,
                                            // without the 80 % factor used under VSC. A speed of
                                            // 60 gives "-40".
                                            int speed = ((100 - Convert.ToInt32(d.SelectedPhantom.speed)) * -1);
                                            string txtSpeed = speed.ToString();
                                            await BluetoothManager.WriteCarSetting(d, "FRENO", txtSpeed);
                                        }
                                    }
                                }


                                break;
                            case 6:
                                // Tick 6 puts the buttons back to their normal state with no
                                // caution active.
                                stackSemaforo.IsVisible = false;
                                btnEndRedFlag.IsVisible = false;
                                btnSafetyCarStart.IsVisible = true;
                                btnSafetyCarEnd.IsVisible = false;

                                MessagingCenter.Send<object>(this, "HideOsNavigationBar");
                                break;
                        }

                    });
                    return (semaforoPosi < 8);
                });
            }
        }

        /// <summary>
        /// The popup answer picks the action: virtual safety car goes to VSC, safety car sends the phantom
        /// safety car out, red flag goes to the red flag toggle. Exceptions are swallowed.
        /// </summary>
        private async Task _SafetyCarCommand() {
            // Does nothing after the final. PopupClosedTask is awaited, so the code below runs
            // only once the popup closes, and a null answer does nothing.
            try {
                if (final)
                    return;

                var popup = new SafetyCarRacePage();
                await MopupService.Instance.PushAsync(popup);
                AccidentTypeEvent answer = await popup.PopupClosedTask;

                
                
                if (answer != null) {
                    // Stored before acting, because _VirtualSafetyCarCommand reads it later to
                    // choose how to end the caution.
                    AccidentTypeDeployed = answer.Type;
                    // Goes through the toggle, so a virtual safety car that is already out is
                    // ended instead of being deployed again.
                    if (answer.Type == AccidentType.VirtualSafetyCar) {
                        // Lanzamos directamente el virtual.
                        await _VirtualSafetyCarCommand();
                    }

                    if (answer.Type == AccidentType.SafetyCar) {
                        // Si estamos en safety car no puede comprobar mas patinazos
                        if (race.SafetyCarDeployed == false) {
                            var safetyCar = race.Drivers.Where(d => d.PhantomSafetyCar == true);
                            // Without a phantom safety car in the grid, an error dialog is shown
                            // after a 500 ms pause, and nothing is deployed.
                            if (safetyCar.Count() <= 0) {
                                await Task.Delay(500);
                                CustomDialogPage msg = new(
                                    ResourceManagerHelper.GetTranslation("General_Ups"),
                                    ResourceManagerHelper.GetTranslation("RaceManagerViewModel_14"),
                                    false, true);
                                await MopupService.Instance.PushAsync(msg);
                                return;
                            }
                            // Resets the progress fields, including safetyStarted, before the new
                            // run.
                            safetyCarStartLap = 0;
                            safetyEntryPitCalled = false;
                            safetyBackToPit = false;
                            safetyStarted = false;

                            race.Events.Add(new RaceEvent() {
                                Date = race.RaceTimer,
                                Type = raceEventType.VSC
                            });

                            race.SafetyCarDeployed = true;
                            MainThread.BeginInvokeOnMainThread(() => { btnSafetyCarStart.IsVisible = false; btnSafetyCarEnd.IsVisible = true; });

                            if (appGlobalSettings.SoundVSC)
                                Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerBase_2", true));

                            // Unlike OnSafetyCarEventHandler, this path sends no commands to the
                            // real cars; only the phantom safety car is sent out.
                            await SafetyCarStartRun();
                        }
                    }

                    if (answer.Type == AccidentType.RedFlag) {
                        await _RedFlagCommand();

                    }
                }
            } catch(Exception) {
            }
        }

        /// <summary>
        /// Works as a toggle. If nothing is deployed and config.SafetyCar is on, it deploys a
        /// virtual safety car; if a caution is out, it ends it. With config.SafetyCar off and
        /// nothing deployed, it does nothing.
        /// </summary>
        private async Task _VirtualSafetyCarCommand() {
            if (race.SafetyCarDeployed == false && config.SafetyCar == true) {
                // Same car commands as in OnSafetyCarEventHandler, but with no disqualification
                // check and no SafetyCarStartRun.
                foreach (Drivers d in race.Drivers.Where(d => !d.Descalificado)) {
                    if (d.Phantom == false) {
                        if (config.VSCSettings == 0)
                            await BluetoothManager.WriteCarSetting(d, "MOTO", "5");
                        else
                            await BluetoothManager.WriteCarSetting(d, "STOP", "");
                    } else {
                        // The phantom safety car is skipped, as in OnSafetyCarEventHandler.
                        if (!d.PhantomSafetyCar) {
                            if (config.VSCSettings == 0) {
                                // Same 80 % formula as in OnSafetyCarEventHandler: a speed of 60
                                // gives "-52".
                                string txtSpeed = ((100 - (Convert.ToInt32(Convert.ToInt32(d.SelectedPhantom.speed) * 0.8))) * -1).ToString();
                                await BluetoothManager.WriteCarSetting(d, "FRENO", txtSpeed);
                            } else {
                                await BluetoothManager.WriteCarSetting(d, "FRENO", "100");
                            }
                        }
                    }
                }
                // Uses a different announcement key from the one in OnSafetyCarEventHandler.
                if (appGlobalSettings.SoundVSC)
                    Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerBase_23", true));


                race.Events.Add(new RaceEvent() {
                    Date = race.RaceTimer,
                    Type = raceEventType.VSC
                });

                race.SafetyCarDeployed = true;
                MainThread.BeginInvokeOnMainThread(() => { btnSafetyCarStart.IsVisible = false; btnSafetyCarEnd.IsVisible = true; });
            } else {
                if (race.SafetyCarDeployed) {
                    if (AccidentTypeDeployed == AccidentType.VirtualSafetyCar) {
                        // A virtual safety car ends at once.
                        OnEndSafetyCarEventHandler(this, false);
                    } else {
                        // En el caso de safety car
                        safetyPressedEnd = true;
                        // safetyPressedEnd is set before SafetyCarEndRun starts polling for the
                        // phantom safety car's return.
                        await SafetyCarEndRun();
                    }
                }
            }
        }
        /// <summary>
        /// Acts only when BluetoothManager.hasPIT is set and at least one driver is the phantom
        /// safety car, and then only on the first such driver.
        /// </summary>
        private async Task SafetyCarStartRun() {
            if (BluetoothManager.hasPIT) {
                var safetyCars = race.Drivers.Where(d => d.PhantomSafetyCar == true);
                if(safetyCars.Count() > 0) {
                    Drivers safetyCar = safetyCars.First();
                    // Brake from the phantom's full speed: a speed of 70 gives "-30".
                    string txtSpeed = ((100 - Convert.ToInt32(safetyCar.SelectedPhantom.speed)) * -1).ToString();                    
                    await BluetoothManager.WriteCarSetting(safetyCar, "FRENO", txtSpeed);
                    
                    safetyCar.MessageSF = ResourceManagerHelper.GetTranslation("RaceManagerPage_59");
                    await BluetoothManager.WriteCarSetting(safetyCar, "GASO", "1");
                }
            }
        }

        /// <summary>
        /// Announces the end, then polls every 100 ms until the phantom safety car is back in the
        /// pits.
        /// </summary>
        private async Task SafetyCarEndRun() {
            if (appGlobalSettings.SoundVSC)
                Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerPage_58", true));

            // Expects a phantom safety car in the grid. First() throws when there is none, and
            // this line is outside the timer's try block.
            race.Drivers.Where(d => d.PhantomSafetyCar == true).First().MessageSF = ResourceManagerHelper.GetTranslation("RaceManagerPage_58");
            Application.Current.Dispatcher.StartTimer(TimeSpan.FromMilliseconds(100), () => {
                try {
                    // While safetyCarStartLap is 0 no start time has been recorded, so the timer
                    // keeps polling.
                    if (safetyCarStartLap != 0) {
                        var car = race.Drivers.Where(d => d.PhantomSafetyCar == true).First();
                        var linea = race.Drivers.Where(d => d.PhantomSafetyCar == true).First().SelectedPhantom.ChangeLine;
                        // DateTime ticks are 100 ns units, so ChangeLine is added as a tick count.
                        // For example, a ChangeLine of 20,000,000 fires 2 s after
                        // safetyCarStartLap.
                        if (DateTime.Now.Ticks >= safetyCarStartLap + linea) {
                            _ = Task.Run(async () => {
                                // The flag limits SILE to a single send, even though this branch
                                // runs on every 100 ms tick after the threshold.
                                if (safetyEntryPitCalled == false) {
                                    safetyEntryPitCalled = true;
                                    await BluetoothManager.WriteCarSetting(car, "SILE", "");
                                }
                            });
                            // Hemos entrado a pitb
                            if (safetyBackToPit) {
                                // The timer stops once safetyBackToPit is set, and the flag is
                                // reset for the next run.
                                safetyBackToPit = false;
                                return false;
                            }
                        }
                    }

                    return true;
                } catch (Exception) {
                    // Any exception stops the timer.
                    return false;
                }
            });
        }
        private async Task _DismissMessageCommand() {
            ((Race)Data).DismissMessage();
        }

        #endregion
        /// <summary>
        /// Ends a caution and releases the cars, skipping disqualified drivers.
        /// </summary>
        public async void OnEndSafetyCarEventHandler(object sender, bool value) {
            foreach (Drivers d in race.Drivers.Where(d => !d.Descalificado)) {
                d.LapsSafetyCar = 0;
                if (d.Phantom == false) {
                    // Comprobamos que en safety car no haya nadie, si no pues a luchar
                    if(race.Drivers.Where(x => x.PhantomSafetyCar == true).Count() <= 0) {
                        // The release matches the deploy setting. VSCSettings 0 pairs MOTO 5 with
                        // MOTO 100, and any other value pairs STOP with LIBRE 100.
                        if (config.VSCSettings == 0)
                            await BluetoothManager.WriteCarSetting(d, "MOTO", "100");
                        else
                            await BluetoothManager.WriteCarSetting(d, "LIBRE", "100");
                    }
                } else {
                    if (!d.PhantomSafetyCar) {
                        // Restores the full-speed phantom brake: a speed of 60 gives "-40".
                        int speed = ((100 - Convert.ToInt32(d.SelectedPhantom.speed)) * -1);
                        string txtSpeed = speed.ToString();
                        await BluetoothManager.WriteCarSetting(d, "FRENO", txtSpeed);
                    }
                }
            }
            if (appGlobalSettings.SoundVSC)
                Text2Speech(ResourceManagerHelper.GetTranslation("RaceManagerBase_3", true));

            race.Events.Add(new RaceEvent() {
                Date = race.RaceTimer,
                Type = raceEventType.EndVSC
            });

            // Clearing these fields lets OnSafetyCarEventHandler and _VirtualSafetyCarCommand
            // deploy again. safetyBackToPit is not reset here.
            race.SafetyCarDeployed = false;
            safetyCarStartLap = 0;
            safetyEntryPitCalled = false;
            safetyPressedEnd = false;
            MainThread.BeginInvokeOnMainThread(() => { btnSafetyCarStart.IsVisible = true; btnSafetyCarEnd.IsVisible = false; });
        }

        /// <summary>
        /// Applies a pit tyre change to the first driver whose IP matches.
        /// </summary>
        private async void OnChangeTyreEventHandler(object sender, Tyre value) {
            var found = race.Drivers.Where(d => d.IP == value.IP);
            if (found != null) {
                if (found.Count() > 0) {
                    Drivers d = found.First();
                    d.TyrePit = false;
                    // Values 0 to 4 map to the five tyre types. Any other value skips the switch,
                    // but the resets and speed writes below still run.
                    switch (value.Value) {
                        case 0:
                            SetNewTyre(d, enumTyre.ExtraBlando, true);
                            await BluetoothManager.WriteCarSetting(d, "GASO", "0");
                            d.TyreType.Type = enumTyre.ExtraBlando;
                            d.frenoPenalty = appGlobalSettings.PenaltyTyreExtraSoftConsumption;
                            break;
                        case 1:
                            SetNewTyre(d, enumTyre.Blando, true);
                            await BluetoothManager.WriteCarSetting(d, "GASO", "0");
                            d.TyreType.Type = enumTyre.Blando;
                            d.frenoPenalty = appGlobalSettings.PenaltyTyreSoftConsumption;
                            break;
                        case 2:
                            SetNewTyre(d, enumTyre.Intermedio, true);
                            await BluetoothManager.WriteCarSetting(d, "GASO", "0");
                            d.TyreType.Type = enumTyre.Intermedio;
                            d.frenoPenalty = appGlobalSettings.PenaltyTyreIntermediateConsumption;
                            break;
                        case 3:
                            SetNewTyre(d, enumTyre.Duro, true);
                            await BluetoothManager.WriteCarSetting(d, "GASO", "0");
                            d.TyreType.Type = enumTyre.Duro;
                            d.frenoPenalty = appGlobalSettings.PenaltyTyreHardConsumption;
                            break;
                        case 4:
                            SetNewTyre(d, enumTyre.Wet, true);
                            await BluetoothManager.WriteCarSetting(d, "GASO", "0");
                            d.TyreType.Type = enumTyre.Wet;
                            d.frenoPenalty = appGlobalSettings.PenaltyTyreRainConsumption;
                            break;
                    }
                    // The new set starts at full wear (TyreShow 100), and any puncture is cleared.
                    d.TyreQuantity = 1;
                    d.TyreShow = d.TyreQuantity * 100;
                    d.Pinchazo = false;
                    bool wrongTyre = false;
                    if (config.Weather) {
                        // With weather on, when the current weatherList entry is "LL" only tyre 4
                        // is correct; otherwise tyre 4 is the wrong one.
                        if (weatherList[weatherTick] == "LL") {
                            if (value.Value != 4) {
                                wrongTyre = true;
                            }
                        } else {
                            if (value.Value == 4) {
                                wrongTyre = true;
                            }
                        }
                    }

                   
                    // Simulation mode uses the penalty values; otherwise the car's own speed limit
                    // and brake are used.
                    if (config.Simulation) {
                        d.currentSpeed = d.speedPenalty;
                        d.currentFreno = d.frenoPenalty;
                    } else {
                        d.currentSpeed = d.SelectedCar.SpeedLimit;
                        d.currentFreno = d.SelectedCar.Brake;
                    }

                    // Por si algun valor saltara de SpeedLimit a 0
                    if (d.currentSpeed == 0)
                        d.currentSpeed = 1;
                    // A value of 0 is raised to 1, so a zero is never written.
                    if (d.currentFreno == 0)
                        d.currentFreno = 1;

                    // FormulaE drivers show "00:00" in place of an empty message.
                    if (config.RaceMode == Race.RaceMode.FormulaE) {
                        d.Message = "00:00";
                    } else {
                        d.Message = String.Empty;
                    }
                    // A correct tyre writes both speed and brake. A wrong tyre overrides the speed
                    // with WrongTyreSpeed and writes only the REDU values, so the brake value
                    // computed above is not sent.
                    if (!wrongTyre) {
                        await WriteCarREDUVariables(d);
                        await WriteCarFRENOVariables(d);
                    } else {
                        d.currentSpeed = appGlobalSettings.WrongTyreSpeed;
                        await WriteCarREDUVariables(d);
                    }
                }
            }
        }

        /// <summary>
        /// Records that an online player has connected.
        /// </summary>
        private async void OnPlayerConnectOnlineHandler(object sender, bool value) {
            PlayerConnectedOnline = true;
        }


    }
}
