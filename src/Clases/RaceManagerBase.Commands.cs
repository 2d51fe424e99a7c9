/*
 * Handles the race screen's commands and event callbacks: Bluetooth and online-player events, the
 * training, penalty, widget, finish, menu and mode buttons, and the Bluetooth writes that push
 * speed and brake settings to the cars. All of these members share state held by the race manager,
 * such as the race and its drivers, the config, the raceStarted, final and racePaused flags, and
 * the on-screen buttons. Many commands open a Mopups popup and await its PopupClosedTask, then act
 * on the result. Work that touches controls is sent to the main thread. ClosePage and
 * PreparingPhase are attached to Bluetooth queue events and change what the page can do next.
 */
using CommunityToolkit.Maui.Media;
using CommunityToolkit.Mvvm.Input;
using Mopups.Services;
using Newtonsoft.Json;
using Plugin.Maui.Audio;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Platform.Services;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views;
using Evvilio.Views.QuickTourSteps;
using SyneDex.Entities;
using Syncfusion.Maui.ListView;

namespace Evvilio.Clases
{
    public abstract partial class RaceManagerBase : BaseViewModel<Drivers>
    {
        /// <summary>
        /// Runs when a lap video arrives, and only in online mode. It fills the received Track_Time
        /// from the local driver (the first driver whose IsOnline is false) and posts it to the
        /// server. If the post fails, it keeps a local copy. It then resets the local drivers and
        /// reloads the list so a new attempt can begin.
        /// </summary>
        private async void OnVideoReceiveHandler(object sender, Track_Time tTime)
        {
            // As an async void event handler, nothing awaits this method, so this outer catch is
            // where any failure ends it. That includes First() throwing when no local driver
            // exists.
            try
            {
                if (config.RaceMode == Race.RaceMode.Online)
                {
                    ((Race)Data).SetMessageVisible(ResourceManagerHelper.GetTranslation("RaceManagerBase_12"));

                    // Track id, best lap, car name, speed and the connected Bluetooth id (or an
                    // empty string when none) all come from the current session, not from the
                    // incoming object.
                    tTime.TRACKID = selectedTrack.ID;

                    var bestLap = race.Drivers.Where(d => !d.IsOnline).First().BestLap;
                    tTime.Time = bestLap;
                    tTime.Description = race.Drivers.Where(d => !d.IsOnline).First().SelectedCar.Nombre;
                    tTime.Speed = race.Drivers.Where(d => !d.IsOnline).First().Speed;
                    tTime.TrackBT = BluetoothManager.connectedID.HasValue ? BluetoothManager.connectedID.ToString() : string.Empty;

                    var error = false;

                    try
                    {
                        var serviceConnect = new ServiceConnect<bool>();

                        var jsonObject = JsonConvert.SerializeObject(tTime);

                        // The server answers with a bool; false and an exception both lead to the
                        // same failure message and set error.
                        var result = await serviceConnect.PostDataAsync("api/Track/AddNewTime", jsonObject, true);

                        if (result)
                        {
                            ((Race)Data).SetMessageVisible(ResourceManagerHelper.GetTranslation("RaceManagerBase_13"));
                        } else
                        {
                            ((Race)Data).SetMessageVisible(ResourceManagerHelper.GetTranslation("RaceManagerBase_14"));
                            error = true;
                        }                            
                    }
                    catch (Exception er) { 
                        ((Race)Data).SetMessageVisible(ResourceManagerHelper.GetTranslation("RaceManagerBase_14"));
                        error = true;
                    }

                    // On failure the time is saved through TrackController as a TrackTimeDB row
                    // tagged with the logged-in user and Online = true.
                    if (error)
                    {
                        var trackController = new TrackController();

                        var trackTimeLocal = new TrackTimeDB()
                        {
                            Description = tTime.Description,
                            ID = tTime.ID,
                            TRACKID = tTime.TRACKID,
                            USERID = SessionData.Logged_User.ID,
                            Speed = tTime.Speed,
                            Time = tTime.Time,
                            Video = tTime.Video,
                            Online = true,
                        };

                        await trackController.Insert(trackTimeLocal);
                    }

                    // Only local drivers are reset. Laps, lap times, pit, penalty and flag state
                    // go to zero or false, and fuel and tyres return to full (quantity 1, display
                    // 100).
                    foreach (var d in race.Drivers.Where(d => !d.IsOnline))
                    {
                        d.Index = d.Index;
                        d.Laps = 0;
                        d.AllLapsTimes = 0;
                        d.Box = false;
                        d.Descalificado = false;
                        d.LastLap = 0;
                        d.LastLapShow = 0;
                        d.LastLapShowFormatted = new DateTime();
                        d.SafetyCarCalls = 0;
                        d.Stops = 0;
                        d.GasoilQuantity = 1;
                        d.TyreQuantity = 1;
                        d.GasEmpty = false;
                        d.Pinchazo = false;
                        d.GasoilShow = 100;
                        d.TyreShow = 100;
                        d.speedPenalty = 0;
                        d.frenoPenalty = 0;
                        d.Winner = false;
                        d.TyrePit = false;
                    }

                    // Game mode is switched on the main thread because it changes the UI. Timers
                    // and the race lap count are cleared before the one-second pause and the
                    // reload.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        SetGameMode(true);
                    });

                    race.RaceTimer = new DateTime();
                    raceTime = new DateTime();

                    race.Laps = 0;

                    await Task.Delay(1000);

                    await ExecuteLoadItemsCommand();
                }
            }
            catch (Exception er)
            {
                return;
            }
        }

        private async void OnPlayerConnectHandler(object sender, Drivers value)
        {
        }

        /// <summary>
        /// In online mode during a running race, losing the remote player marks the player as
        /// disconnected, tells the user that the fast lap was not saved, and restarts the race.
        /// Outside a running race the event is ignored.
        /// </summary>
        private async void OnPlayerDisconnectHandler(object sender, string value)
        {
            if (config.RaceMode == Race.RaceMode.Online)
            {
                if (raceStarted)
                {
                    PlayerConnectedOnline = false;
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), "Conexión perdida con SXDriver, la vuelta rápida no se grabó", false, true), true);
                    await _RestartCommand();
                }
            }
        }

        /// <summary>
        /// Sends a new power (REDU) value to the car only when it differs both from the car's
        /// reported Power and from the last value handled. For example, with Power 80, lastSpeed 80
        /// and currentSpeed 60, it writes "60" and sets both Power and lastSpeed to 60, so the next
        /// call with 60 writes nothing. A negative currentSpeed is recorded but never written.
        /// </summary>
        protected async Task WriteCarREDUVariables(Drivers d)
        {
            if (d.GeneralStatus.Power != d.currentSpeed)
            {
                if (d.lastSpeed != d.currentSpeed)
                {
                    d.lastSpeed = d.currentSpeed;
                    if (d.currentSpeed >= 0)
                    {
                        await BluetoothManager.WriteCarSetting(d, "REDU", d.currentSpeed.ToString());
                    }

                }
                // Power is updated whether or not a write happened, so a skipped negative value is
                // still treated as applied.
                d.GeneralStatus.Power = d.currentSpeed;
            } else
            {
                d.lastSpeed = d.currentSpeed;
            }
        }

        /// <summary>
        /// Works like the REDU method but for the brake (FRENO), with no sign check. Brake is not
        /// changed here, so if currentFreno stays at 30 while Brake is 50, only lastFreno stops the
        /// value from being written again on every call.
        /// </summary>
        protected async Task WriteCarFRENOVariables(Drivers d)
        {
            if (d.GeneralStatus.Brake != d.currentFreno)
            {
                if (d.lastFreno != d.currentFreno)
                {
                    d.lastFreno = d.currentFreno;
                    await BluetoothManager.WriteCarSetting(d, "FRENO", d.currentFreno.ToString());
                }

            }
            else
            {
                d.lastFreno = d.currentFreno;
            }

        }

        /// <summary>
        /// Needs a Bluetooth connection. Only in free mode does it open the training popup. The
        /// first time, it also runs the six-step training quick tour and saves the
        /// AlreadyPlayedTraining flag so the tour is not shown again.
        /// </summary>
        public async Task _TrainingCommand()
        {
            try
            {

                if (!BluetoothManager.connected)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorDescription"), false, true), true);
                    return;
                }

                if (config.RaceMode == Race.RaceMode.Free)
                {
                    await MopupService.Instance.PushAsync(new TrainingModePage(), true);

                    if (!appGlobalSettings.AlreadyPlayedTraining)
                    {
                        await QuickTourBuilder<TrainingQuickTourStep1PopUp>.Initialize()
                            .Next(new TrainingQuickTourStep2PopUp(), true)
                            .Next(new TrainingQuickTourStep3PopUp(), true)
                            .Next(new TrainingQuickTourStep4PopUp(), true)
                            .Next(new TrainingQuickTourStep5PopUp(), true)
                            .Next(new TrainingQuickTourStep6PopUp(), true)
                            .Build()
                            .LaunchAsync();

                        // A fresh ConfigController saves the updated global settings; the local
                        // name refers to this controller inside the block.
                        var config = new ConfigController();

                        appGlobalSettings.AlreadyPlayedTraining = true;

                        await config.Update(appGlobalSettings);

                    }

                }
            }
            catch (Exception er)
            {
                return;
            }
        }

        /// <summary>
        /// Does nothing once the race is finished or paused. The penalty popup returns the chosen
        /// driver's ID and a penalty type, or null when cancelled.
        /// </summary>
        public async Task _PenaltyCommand()
        {

            try
            {
                if (final || racePaused)
                    return;

                var popup = new Views.PenaltyPage(race.Drivers);
                await MopupService.Instance.PushAsync(popup, true);

                var result = await popup.PopupClosedTask;

                if (result != null)
                {
                    var penalty = result;
                    // First() throws if no driver has the returned ID; the catch below then ends
                    // the command without applying anything.
                    var carTemp = race.Drivers.Where(d => d.ID == penalty.ID).First();

                    if (penalty.Type == PenaltyType.DriveThrough)
                    {
                        // A drive-through marks the car for a pit penalty and queues the penalty
                        // banner animation.
                        carTemp.PitBoxSpeedPenalty = true;
                        AnimatePenaltyAlert(race.Drivers.Where(d => d.ID == penalty.ID).First().Name);

                        if (appGlobalSettings.SoundPenalizacion)
                            Text2Speech(carTemp.Name + " " + ResourceManagerHelper.GetTranslation("RaceManagerViewModel_11", true));
                    }
                    else if (penalty.Type == PenaltyType.Lap)
                    {
                        // A lap penalty removes one lap only when the car has laps and has not
                        // reached the configured total. For example, with 10 configured laps, a
                        // car on 4 drops to 3, while a car on 0 or 10 is left alone.
                        if (carTemp.Laps > 0 && carTemp.Laps != this.config.Laps)
                        {
                            carTemp.Laps--;
                            carTemp.LapsShow = carTemp.Laps.ToString();

                            if (appGlobalSettings.SoundPenalizacion)

                                Text2Speech(carTemp.Name + " " + ResourceManagerHelper.GetTranslation("RaceManagerViewModel_11", true));
                        }
                    }
                    else
                    {
                        if (appGlobalSettings.SoundPenalizacion)
                            Text2Speech(carTemp.Name + " " + ResourceManagerHelper.GetTranslation("RaceManagerViewModel_7", true));

                        carTemp.Descalificado = true;
                        carTemp.PitBoxSpeedPenalty = false;
                    }

                }
            }
            catch (Exception er)
            {

            }

        }

        /// <summary>
        /// Widget profiles can only be changed while no race is running. The edit popup returns an
        /// action and the selected profile, and the switch below applies that action through
        /// widgetMaster.
        /// </summary>
        public async new Task _WidgetsCommand()
        {
            try
            {
                if (raceStarted)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("RaceManagerPage_24"), false, true), true);
                    return;
                }

                Views.Widgets.WidgetEditPage popup = new Views.Widgets.WidgetEditPage(widgetMaster.GetProfiles(), widgetMaster.IsEditing, true, true);
                await MopupService.Instance.PushAsync(popup, true);

                var result = await popup.PopupClosedTask;

                if (result != null)
                {
                    var response = result;

                    var action = response.Action;

                    switch (action)
                    {
                        case WidgetAction.Active:
                            await widgetMaster.SetProfileActive(response.SelectedWidget.ID);
                            break;
                        case WidgetAction.Add:
                            await Task.Delay(1000);
                            // Adding opens a second popup for the new profile, which is created
                            // only if that popup returns a value.
                            Views.Widgets.WidgetAddPage popup2 = new Views.Widgets.WidgetAddPage("");
                            await MopupService.Instance.PushAsync(popup2, true);

                            var result2 = await popup2.PopupClosedTask;

                            if (result2 != null)
                            {
                                await widgetMaster.AddProfile(result2);
                            }

                            break;
                        case WidgetAction.Edit:

                            widgetMaster.Edit();
                            break;
                        case WidgetAction.CloseEdit:

                            widgetMaster.EditClose();
                            break;
                        case WidgetAction.Delete:

                            await Task.Delay(1000);

                            // The profile with ID 1 can never be deleted; any other profile needs
                            // a confirmed delete dialog.
                            if (response.SelectedWidget.ID == 1)
                            {
                                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"), ResourceManagerHelper.GetTranslation("WidgetsPage_15"), false, true), true);
                            }
                            else
                            {
                                var popup3 = new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Borrar"), ResourceManagerHelper.GetTranslation("General_DeleteAsk"));
                                await MopupService.Instance.PushAsync(popup3, true);
                                var result3 = await popup3.PopupClosedTask;
                                if (result3)
                                {
                                    await widgetMaster.DeleteProfile(response.SelectedWidget.ID);
                                }
                            }

                            break;

                    }

                }
            }
            catch (Exception er)
            {

            }
        }

        /// <summary>
        /// Clears every driver from the grid, but only while no race is running.
        /// </summary>
        public async new Task _DeleteRowCommand()
        {
            try
            {
                if (raceStarted)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("RaceManagerPage_24"), false, true), true);
                    return;
                }

                if (race.Drivers != null)
                {
                    // The loop runs over a ToList copy because it removes items from race.Drivers,
                    // and removing from a collection while enumerating it directly would throw.
                    foreach (var item in race.Drivers.ToList())
                    {
                        ListData.Remove(item);
                        race.Drivers.Remove(item);
                    }

                    // The list is flagged empty and the list view's data source is refreshed after
                    // all removals.
                    race.EmptyList = true;

                    idj.DataSource.Refresh();
                }
            }
            catch (Exception er)
            {

            }
        }

        #region Penalizacion alert
        /// <summary>
        /// Shows the penalty banner one at a time. Calls that arrive while a banner is showing put
        /// the driver name in queueAlert. When a banner ends, the method calls itself for the name
        /// at the head of the queue. That call removes the name at its start, so each queued name
        /// is shown once.
        /// </summary>
        public void AnimatePenaltyAlert(string driverName)
        {
            try
            {
                MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (!alertDisplaying)
                    {
                        alertDisplaying = true;

                        if (queueAlert.Count() > 0)
                        {
                            queueAlert.Dequeue();
                        }

                        penaltyAlert.IsAnimationPlaying = true;

                        // The banner slides up 90 units in 100 ms, stays for 4 seconds, then
                        // slides back down by the same amount, ending where it started.
                        await penaltyFrame.TranslateTo(penaltyFrame.TranslationX, penaltyFrame.TranslationY - 90, 100, Easing.SinIn);

                        await Task.Delay(4000);

                        await penaltyFrame.TranslateTo(penaltyFrame.TranslationX, penaltyFrame.TranslationY + 90, 100, Easing.SinOut);

                        penaltyAlert.IsAnimationPlaying = false;

                        // The flag is cleared before the queue is checked, so the recursive call
                        // is not itself queued.
                        alertDisplaying = false;

                        if (queueAlert.Count() > 0)
                        {
                            AnimatePenaltyAlert(queueAlert.Peek().ToString());
                        }
                    }
                    else
                    {
                        queueAlert.Enqueue(driverName);
                    }
                });

            }
            catch (Exception er)
            {
                return;
            }

        }
        #endregion

        /// <summary>
        /// Ends the race after the user confirms. Whether any driver has won is read before the
        /// dialog and later decides whether the result button appears.
        /// </summary>
        public async Task _FinishCommand()
        {
            try
            {
                bool winner = race.Drivers.Where(d => d.Winner).Count() > 0;

                bool answeredResult = false;

                var popup = new Views.CustomDialogPage(ResourceManagerHelper.GetTranslation("RaceManagerBase_5"), ResourceManagerHelper.GetTranslation("RaceManagerBase_6"));
                await MopupService.Instance.PushAsync(popup, true);
                answeredResult = await popup.PopupClosedTask;

                if (answeredResult)
                {
                    // MusicVolume is on a 0–10 scale and is mapped to 0–1; for example, 7 becomes
                    // 0.7.
                    if (appGlobalSettings.BackgroundMusic)
                        AudioService.SetVolume(appGlobalSettings.MusicVolume / 10f);

                    if (config.RaceMode == Race.RaceMode.Online)
                    {
                        if (appGlobalSettings.BackgroundMusic)
                            AudioService.SetVolume(appGlobalSettings.MusicVolume / 10f);
                    }

                    // In an online race that is running with the remote player still connected, a
                    // message is shown if the local driver has completed at least one lap.
                    if (config.RaceMode == Race.RaceMode.Online && PlayerConnectedOnline && raceStarted)
                    {
                        var localPlayer = race.Drivers.Where(d => !d.IsOnline).First();

                        if(localPlayer.Laps > 0)
                        {
                            ((Race)Data).SetMessageVisible(ResourceManagerHelper.GetTranslation("RaceManagerPage_44"));
                        }
                    }

                    // All race and safety-car flags are cleared so that no later event treats the
                    // race as running, paused or under a red flag.
                    raceStarted = false;
                    final = true;
                    raceStarting = false;
                    safetyCarStartLap = 0;
                    safetyEntryPitCalled = false; safetyBackToPit = false; safetyStarted = false;
                    race.RedFlagDeployed = false;
                    racePaused = false; race.SafetyCarDeployed = false;

                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        btnSafetyCarStart.IsVisible = false;
                        btnSafetyCarEnd.IsVisible = false;
                        btnEndRedFlag.IsVisible = false;
                        btnPenalty.IsVisible = false;
                        if (winner)
                            btnResult.IsVisible = true;
                        btnFinalize.IsVisible = false;
                        btnRestart.IsVisible = true;

                        // Each phantom car has auto mode turned off (when PhantomAuto is on) and
                        // full brake applied. A second pass then sends full brake again to the
                        // phantom cars in reverse order.
                        foreach (var d in race.Drivers.Where(e => e.Phantom))
                        {
                            if (appGlobalSettings.PhantomAuto)
                                await BluetoothManager.WriteCarSetting(d, "AUTO", "0");

                            await BluetoothManager.WriteCarSetting(d, "FRENO", "100");
                        }

                        foreach (var d in race.Drivers.Where(f => f.Phantom).Reverse())
                        {
                            await BluetoothManager.WriteCarSetting(d, "FRENO", "100");
                        }
                    });
                }

            }
            catch (Exception er)
            {
                return;
            }
        }

        /// <summary>
        /// Opens the side menu only when no race is running and the start button is enabled;
        /// otherwise it shows the matching message.
        /// </summary>
        public async Task _MenuCommand()
        {
            if (raceStarted)
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("RaceManagerPage_24"), false, true), true);
                return;
            }

            if (btnStart.IsEnabled == false)
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"), ResourceManagerHelper.GetTranslation("RaceManagerPage_72"), false, true));
                return;
            }

            Shell.Current.FlyoutIsPresented = true;

        }

        /// <summary>
        /// Race configuration cannot be opened in free or online mode, or during a race. Otherwise
        /// the current config is passed to RaceConfigPage.
        /// </summary>
        public async Task _ModeCommand()
        {
            if (config.RaceMode == Race.RaceMode.Free || config.RaceMode == Race.RaceMode.Online)
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("RaceManagerPage_25"), false, true), true);
                return;
            }

            if (raceStarted)
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("RaceManagerPage_24"), false, true), true);
                return;
            }

            await Context.Navigation.PushAsync(new RaceConfigPage(config), true);
        }

        /// <summary>
        /// Attached to the Bluetooth OnQueueEmpty event to leave the page. It detaches every
        /// Bluetooth and page handler, including itself, so it runs once and no later events reach
        /// this page. It then returns to the root page and removes this one from the navigation
        /// stack.
        /// </summary>
        private void ClosePage(object o, bool result)
        {
            BluetoothManager.OnBLMessage -= OnNewBLMessage;
            BluetoothManager.OnDisconnected -= BluetoothDisconnected;
            BluetoothManager.OnConnected -= BluetoothConnected;
            BluetoothManager.OnQueueEmpty -= PreparingPhase;

            Context.Disappearing -= Context_Disappearing;
            BluetoothManager.OnQueueEmpty -= ClosePage;

            MainThread.BeginInvokeOnMainThread(() => {
                Context.Navigation.PopToRootAsync(true);
                Context.Navigation.RemovePage(Context);
            });
        }


        /// <summary>
        /// Also attached to OnQueueEmpty. When the Bluetooth write queue empties before the race
        /// starts, it enables the start button with its start text and StartCommand. Once the race
        /// is running, it leaves the button alone.
        /// </summary>
        public void PreparingPhase(object o, bool result)
        {
            if (!raceStarted)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    btnStart.Text = ResourceManagerHelper.GetTranslation("RaceManagerBase_4");
                    btnStart.Command = StartCommand;
                    btnStart.IsEnabled = true;
                });
            }
        }
    }
}
