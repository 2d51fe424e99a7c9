/*
 * Base view model for a race screen: the constructor snapshots the race and configuration as JSON,
 * looks up the page's controls by name, builds the commands, and subscribes to Bluetooth and
 * MessagingCenter notifications before calling SetGameMode(false). SetGameMode(true) loads the
 * weather, re-enables the start button, prepares every driver through LoadDriversConfig and then
 * sets the mode name, lap counter and safety-car flag for the chosen RaceMode. LoadDriversConfig
 * resets one driver's per-race state and writes speed, brake, lights and fuel settings to its car
 * through BluetoothManager. Subclasses supply lap handling and end-of-time behaviour and share the
 * race, config and UI fields with this base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Evvilio.Models;
using Evvilio.Services;
using Evvilio.ViewModels;
using CommunityToolkit.Maui.Views;
using Evvilio.Models.Database;
using Evvilio.Clases.Yeelight;
using Evvilio.Helper;
using Newtonsoft.Json;
using static Evvilio.Models.Race;
using SyneDex.Entities;
using Evvilio.Views;
using Microsoft.Maui.Media;
using Microsoft.Maui.ApplicationModel;

namespace Evvilio.Clases
{
    public abstract partial class RaceManagerBase : BaseViewModel<Drivers>
    {
        /// <summary>
        /// Static field, so a single handler delegate is shared by every race manager instance
        /// rather than held per page.
        /// </summary>
        public static EventHandler<string> OnLap;

        /// <summary>
        /// These controls are resolved by x:Name in the constructor, and some names differ from the
        /// field: btnFinalize is bound to "btnFinish", btnSafetyCarStart to "btnVSC" and
        /// btnSafetyCarEnd to "btnEndVSC".
        /// </summary>
        protected MediaElement imgSemaforo;
        protected Microsoft.Maui.Controls.Grid gridStart;
        /// <summary>
        /// The page this manager was built for; the constructor reads its controls and hooks its
        /// Disappearing event.
        /// </summary>
        private Microsoft.Maui.Controls.ContentPage Context;
        protected Microsoft.Maui.Controls.Button btnStart;
        protected Microsoft.Maui.Controls.Grid btnFinalize;
        protected Microsoft.Maui.Controls.Grid btnRestart;
        protected Microsoft.Maui.Controls.Grid btnSafetyCarStart;
        protected Microsoft.Maui.Controls.Grid btnSafetyCarEnd;
        protected Microsoft.Maui.Controls.Grid btnRedFlag;
        protected Microsoft.Maui.Controls.Grid btnEndRedFlag;
        protected Microsoft.Maui.Controls.Grid btnResult;
        protected Microsoft.Maui.Controls.Grid btnTraining;
        protected Microsoft.Maui.Controls.Grid btnPenalty;
        protected Microsoft.Maui.Controls.Button btnDeleteAll;
        protected Microsoft.Maui.Controls.StackLayout stackSemaforo;
        protected Microsoft.Maui.Controls.StackLayout stackCarrera;
        protected Microsoft.Maui.Controls.StackLayout stackExit;

        /// <summary>
        /// Each concrete race screen must supply these: its own load command, handling of a raw lap
        /// message string, handling of an analog lap, and the end-of-time step.
        /// </summary>
        public abstract Microsoft.Maui.Controls.Command LoadItemsCommand { get; set; }
        protected abstract void ProcessMessage(string msg);
        protected abstract void ProcessMessageAnalogic(NewLapAnalogic msg);
        protected abstract void EndOfTime();
        public Microsoft.Maui.Controls.Command FinishCommand { get; set; }
        public Microsoft.Maui.Controls.Command RestartCommand { get; set; }
        public Microsoft.Maui.Controls.Command StartCommand { get; set; }
        public Microsoft.Maui.Controls.Command MenuCommand { get; set; }
        public Microsoft.Maui.Controls.Command ModeCommand { get; set; }
        public Microsoft.Maui.Controls.Command SafetyCarCommand { get; set; }
        public Microsoft.Maui.Controls.Command VirtualSafetyCarCommand { get; set; }
        public Microsoft.Maui.Controls.Command RedFlagCommand { get; set; }
        public Microsoft.Maui.Controls.Command DismissMessageCommand { get; set; }
        public Microsoft.Maui.Controls.Command TrainingCommand { get; set; }
        public Microsoft.Maui.Controls.Command PenaltyCommand { get; set; }
        public Microsoft.Maui.Controls.Command DeleteCommand { get; set; }
        public Microsoft.Maui.Controls.Command WidgetsCommand { get; set; }

        public Microsoft.Maui.Controls.Command ResultsCommand { get; set; }
        /// <summary>
        /// The constructor binds both this field and the private goal field below to the same
        /// "txtVueltas" label, so both refer to one control.
        /// </summary>
        public Microsoft.Maui.Controls.Label txtVueltas;
        protected Microsoft.Maui.Controls.Image weatherIcon;
        private Microsoft.Maui.Controls.Label goal;

        protected Syncfusion.Maui.ListView.SfListView idj;
        protected Microsoft.Maui.Controls.Label lblEmptyList01;
        protected Microsoft.Maui.Controls.Label lblEmptyList02;
        public Microsoft.Maui.Controls.Label txtLapsTitle;
        private CustomDialogPage connectionMessage;
        private CustomDialogPage uploadingVideo;

        public Microsoft.Maui.Controls.Frame penaltyFrame;
        public Microsoft.Maui.Controls.Image penaltyAlert;

        private int semaforoPosi = 0;

        protected List<string> weatherList = new List<string>();
        protected int weatherTick = 1;

        public Evvilio.Views.Widgets.WidgetMaster widgetMaster;

        private readonly Queue<string> queueAlert = new Queue<string>();
        private bool alertDisplaying = false;

        private MediaElement mdSemaforo;

        public RaceStatistics statistics;

        // RACE PROPERTIES
        public bool raceStarted = false;
        public bool raceStarting = false;
        private bool racePaused;
        /// <summary>
        /// Replaced by a fresh Race in the constructor, which also sets Data to that same object,
        /// so the view model's Data and this field stay one instance.
        /// </summary>
        public Race race = new Race();
        public RaceConfig config;
        // The race list's rows show fuel and tyres where these settings have them on.
        public RaceConfig Config => config;
        private string YellowFlagCar = string.Empty;
        private int phantomChangeLine = 1;

        /// <summary>
        /// JSON snapshots taken once in the constructor, before SetGameMode changes anything.
        /// raceCopy serializes the raceconfig argument, so a null argument gives the text "null".
        /// configCopy keeps the lap count and safety-car flag as they were before the Time,
        /// FormulaE, Classification, Online or Hunting modes overwrite them.
        /// </summary>
        public string raceCopy = string.Empty;
        public string configCopy = string.Empty;
        public bool final = false;

        /// <summary>
        /// Reset to the default DateTime when Time mode is prepared, which matches the "00:00:00"
        /// label set at the same point.
        /// </summary>
        public DateTime raceTime = new DateTime();
        bool IsYellowFlag = false;
        bool fuelAnnoucement = false;
        bool tyreAnnoucement = false;
        DateTime weatherCheckDate = new DateTime();

        public List<String> PitList = new List<string>();

        // Only analogic pedals
        public bool isAnalogic = GlobalSettings.isAnalogic;
        Locale locale;
        public Models.Database.TrackDB selectedTrack;
        public bool HasRivals;
        public bool PlayerConnectedOnline;
        public Models.Database.ConfigDB appGlobalSettings;
        public bool analogicPremiumErrorShowed;
        public long safetyCarStartLap;

        public bool safetyEntryPitCalled;
        public bool safetyBackToPit;
        public bool safetyPressedEnd;
        public bool safetyStarted;
        public bool safetyCarControllerActivated;
        

        public List<string[]> occuppedLines = new List<string[]>();

        private object lockChanges = true;
        private AccidentType AccidentTypeDeployed;
        private int currentZoom = 0;

        private bool isLandscape;
        public bool IsLandscape
        {
            get => isLandscape;
            set => SetProperty(ref isLandscape, value);
        }
        /// <summary>
        /// The steps run in this order: build the race and snapshots, load the app settings, create
        /// the commands, find the controls, subscribe to events, then initialize the widgets before
        /// SetGameMode. raceconfig only feeds raceCopy; the live race always starts with an empty
        /// driver list.
        /// </summary>
        public RaceManagerBase(Microsoft.Maui.Controls.ContentPage context, RaceConfig config, Race raceconfig = null)
        {

            race = new Race();
            
            race.IsAnalogic = isAnalogic;
            race.Drivers = new List<Drivers>();
            raceCopy = JsonConvert.SerializeObject(raceconfig);
            this.Data = race;

            this.Context = context;
            this.config = config;
            configCopy = JsonConvert.SerializeObject(config);
            goal = context.FindByName<Microsoft.Maui.Controls.Label>("txtVueltas");

            // Blocks on .Result until the stored settings load, because LoadDriversConfig reads
            // appGlobalSettings for each driver's screen, border colour and image options.
            appGlobalSettings = new Models.Database.ConfigController().Get().Result;

            Text2Speech("");

            FinishCommand = new Microsoft.Maui.Controls.Command(_finishApp);
            RestartCommand = new Microsoft.Maui.Controls.Command(async () => await _RestartCommand());
            StartCommand = new Microsoft.Maui.Controls.Command(_startApp);
            SafetyCarCommand = new Microsoft.Maui.Controls.Command(_safetyCarApp);
            VirtualSafetyCarCommand = new Microsoft.Maui.Controls.Command(_virtualSafetyCarApp);
            RedFlagCommand = new Microsoft.Maui.Controls.Command(_redFlagApp);
            DismissMessageCommand = new Microsoft.Maui.Controls.Command(_dismissMessageApp);
            TrainingCommand = new Microsoft.Maui.Controls.Command(_trainingApp);
            PenaltyCommand = new Microsoft.Maui.Controls.Command(_penaltyApp);
            DeleteCommand = new Microsoft.Maui.Controls.Command(_dismissDriverApp);
            WidgetsCommand = new Microsoft.Maui.Controls.Command(_widgetsApp);
            ResultsCommand = new Microsoft.Maui.Controls.Command(async () => await _ResultsCommand());

            stackSemaforo = context.FindByName<Microsoft.Maui.Controls.StackLayout>("stackSemaforo");
            stackCarrera = context.FindByName<Microsoft.Maui.Controls.StackLayout>("stackCarrera");
            stackExit = context.FindByName<Microsoft.Maui.Controls.StackLayout>("stackExit");

            imgSemaforo = context.FindByName<MediaElement>("imgSemaforo");
            gridStart = context.FindByName<Microsoft.Maui.Controls.Grid>("gridStart");
            btnStart = context.FindByName<Microsoft.Maui.Controls.Button>("btnStart");
            btnResult = context.FindByName<Microsoft.Maui.Controls.Grid>("btnResult");
            btnFinalize = context.FindByName<Microsoft.Maui.Controls.Grid>("btnFinish");
            btnRestart = context.FindByName<Microsoft.Maui.Controls.Grid>("btnRestart");
            
            weatherIcon = context.FindByName<Microsoft.Maui.Controls.Image>("imgWeather");
            btnSafetyCarStart = context.FindByName<Microsoft.Maui.Controls.Grid>("btnVSC");
            btnSafetyCarEnd = context.FindByName<Microsoft.Maui.Controls.Grid>("btnEndVSC");
            btnEndRedFlag = context.FindByName<Microsoft.Maui.Controls.Grid>("btnEndRedFlag");
            btnTraining = context.FindByName<Microsoft.Maui.Controls.Grid>("btnTraining");
            btnPenalty = context.FindByName<Microsoft.Maui.Controls.Grid>("btnPenalty");
            btnDeleteAll = context.FindByName<Microsoft.Maui.Controls.Button>("btnDeleteAll");
            MenuCommand = new Microsoft.Maui.Controls.Command(_MenuApp);
            ModeCommand = new Microsoft.Maui.Controls.Command(_ModeApp);

            // These are static BluetoothManager events, so the handlers stay attached to this
            // instance for as long as they are not removed.
            BluetoothManager.OnBLMessage += OnNewBLMessage;
            BluetoothManager.OnConnected += BluetoothConnected;
            BluetoothManager.OnDisconnected += BluetoothDisconnected;




            context.Disappearing += Context_Disappearing;


            stackSemaforo = context.FindByName<Microsoft.Maui.Controls.StackLayout>("stackSemaforo");
            stackCarrera = context.FindByName<Microsoft.Maui.Controls.StackLayout>("stackCarrera");
            imgSemaforo = context.FindByName<MediaElement>("imgSemaforo");
            weatherIcon = context.FindByName<Microsoft.Maui.Controls.Image>("imgWeather");

            txtVueltas = context.FindByName<Microsoft.Maui.Controls.Label>("txtVueltas");
            txtLapsTitle = context.FindByName<Microsoft.Maui.Controls.Label>("txtLapsTitle");

            penaltyAlert = context.FindByName<Microsoft.Maui.Controls.Image>("imgPenaltyAlert");
            penaltyFrame = context.FindByName<Microsoft.Maui.Controls.Frame>("imgPenaltyFrame");

            penaltyFrame = context.FindByName<Microsoft.Maui.Controls.Frame>("imgPenaltyFrame");

            // Adds to the frame's current offset rather than setting it, pushing it 90 units
            // further down; a frame at TranslationY 0 ends at 90.
            penaltyFrame.TranslationY = penaltyFrame.TranslationY + 90;


            lblEmptyList01 = context.FindByName<Microsoft.Maui.Controls.Label>("lblEmptyList01");
            lblEmptyList02 = context.FindByName<Microsoft.Maui.Controls.Label>("lblEmptyList02");

            // Initialize has to run before SetGameMode, because its restart branch calls
            // widgetMaster.Update for the lap widget.
            widgetMaster = context.FindByName<Evvilio.Views.Widgets.WidgetMaster>("widgetMaster");
            widgetMaster.Initialize(race);

            // SetGameMode is async void, so the constructor continues as soon as its first await
            // yields, and any exception stays inside that method's own catch.
            SetGameMode(false);
            // With digital control the message depends on the link: a connected track hides it,
            // otherwise RaceManagerBase_10 is shown when no circuit is saved and
            // RaceManagerPage_31 when at least one exists. The analog branch rewrites the
            // empty-list hint instead and hides its second line.
            if (!GlobalSettings.isAnalogic)
            {
                if (BluetoothManager.connected)
                {
                    race.Connected = true;
                    race.DismissMessage();
                }
                else
                {
                    race.Connected = false;
                    if (new CircuitController().GetList().Result.Count() == 0)
                    {
                        race.SetMessageVisible(Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerBase_10"));
                    }
                    else
                    {
                        race.SetMessageVisible(Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_31"));
                    }
                }
            }
            else
            {
                lblEmptyList01.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_53");
                lblEmptyList02.IsVisible = false;
            }

            // PreparingPhase is subscribed before ClearQueue is called, so it is already attached
            // when the Bluetooth queue is cleared.
            BluetoothManager.OnQueueEmpty += PreparingPhase;
            BluetoothManager.ClearQueue();

            ZoomInit();

            // MessagingCenter matches on both the message text and the payload type, so each
            // handler only receives sends that use the same key and model type.
            MessagingCenter.Subscribe<TrackDB>(this, "TRACK_MODIFY", _TrackChanged);
            MessagingCenter.Subscribe<RaceConfig>(this, "CHANGE_GAMEMODE", _SettingsChanged);
            MessagingCenter.Subscribe<CarDB>(this, "CHANGE_TUNNING", _CarChanged);
            MessagingCenter.Subscribe<DriverDB>(this, "MODIFY_DRIVER", _DriverChanged);
            MessagingCenter.Subscribe<CarDB>(this, "CAR_MODIFY", _CarNameChanged);
            MessagingCenter.Subscribe<ConfigDB>(this, "MODIFY_SETTINGS", _Settings);
            MessagingCenter.Subscribe<CarDB>(this, "REMOVE_RACINGCAR", _PhantomChanged);
            MessagingCenter.Subscribe<CarDB>(this, "REMOVE_ALLRACINGCAR", _PhantomRefresh);
        }





        /// <summary>
        /// Opens the results page with the current statistics; any navigation error is caught and
        /// discarded, so a failed push leaves the user on the race page with no message.
        /// </summary>
        public async Task _ResultsCommand()
        {
            try
            {
                await Shell.Current.Navigation.PushAsync(new RaceResultsPage(this.statistics, true));
            }
            catch (Exception e)
            {
            }
        }


        /// <summary>
        /// With isRestarting false it hides the training button, signals OnRaceNotStarted to the
        /// lights and awaits _RestartCommand. With true it prepares the race for the configured
        /// mode. The catch covers the whole body, so one failing step, such as a missing control,
        /// silently skips every step after it.
        /// </summary>
        private async void SetGameMode(bool isRestarting = false)
        {
            try
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (this.btnTraining != null)
                    {
                        btnTraining.IsVisible = false;
                    }
                });

                if (!isRestarting)
                {
                    YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnRaceNotStarted);
                    
                    
                    await _RestartCommand();
                }
                else
                {
                    await WeatherConfiguration();

                    // Queued before the drivers load; if LoadDriversConfig later finds changed
                    // settings on a connected track, its own queued update disables the button
                    // again with a different text, and main-thread work runs in the order it was
                    // queued.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStart.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerBase_4");
                        btnStart.IsEnabled = true;
                    });

                    if (race.Drivers != null)
                    {
                        // Drivers are prepared one at a time and each is awaited, so every car's
                        // Bluetooth writes finish before the next driver starts.
                        foreach (var j in race.Drivers)
                        {
                            await LoadDriversConfig(j);
                        }
                        if (isAnalogic)
                        {

                            // In analog mode PreparingPhase is called directly once the drivers
                            // are loaded, instead of waiting for the Bluetooth queue-empty event.
                            PreparingPhase(null, true);

                        }
                    }

                    race.IsAnalogic = isAnalogic;
                    switch (config.RaceMode)
                    {
                        case RaceMode.Laps:

                            race.GameMode = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_34");
                            race.isSpecialMode = false;

                            // Shows the lap counter as progress over the target, e.g. 20
                            // configured laps gives "0/20".
                            txtVueltas.Text = string.Format("0/{0}", config.Laps.ToString()); ;
                            widgetMaster.Update(WidgetType.CurrentLap);

                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_12");
                            break;
                        case RaceMode.Free:

                            race.GameMode = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_35");
                            race.isSpecialMode = false;

                            txtVueltas.Text = "-";
                            widgetMaster.Update(WidgetType.CurrentLap);
                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_12");

                            // Free mode is the only case that shows the training button, which was
                            // hidden at the start of this method.
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                btnTraining.IsVisible = true;
                            });
                            break;
                        case RaceMode.Time:

                            race.GameMode = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_36");
                            race.isSpecialMode = false;

                            // Time-based modes set the lap target to Int32.MaxValue so a lap count
                            // cannot end the race, and show a clock instead of a lap counter. Time
                            // mode also forces the safety car on.
                            race.Laps = Int32.MaxValue;
                            config.Laps = Int32.MaxValue;
                            raceTime = new DateTime();
                            txtVueltas.Text = "00:00:00";
                            widgetMaster.Update(WidgetType.CurrentLap);
                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_23");

                            config.SafetyCar = true;
                            break;
                        case RaceMode.Quick:

                            race.GameMode = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_37");
                            race.isSpecialMode = false;
                            txtVueltas.Text = string.Format("0/{0}", config.Laps.ToString()); ;
                            widgetMaster.Update(WidgetType.CurrentLap);
                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_12");
                            break;
                        case RaceMode.Pursuit:

                            race.GameMode = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_38");
                            race.isSpecialMode = true;

                            txtVueltas.Text = string.Format("0/{0}", config.Laps.ToString()); ;
                            widgetMaster.Update(WidgetType.CurrentLap);
                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_12");
                            break;
                        case RaceMode.LapAttack:

                            race.GameMode = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_39");
                            race.isSpecialMode = true;

                            // The lap target depends on the field size: ten laps per driver, minus
                            // ten. Three drivers give 20, one driver gives 0, and an empty list is
                            // also set to 0. It is shown as a plain number, not in "0/N" form.
                            if (race.Drivers.Count() > 0)
                            {
                                config.Laps = race.Drivers.Count() * 10 - 10;
                            }
                            else
                            {
                                config.Laps = 0;
                            }
                            txtVueltas.Text = config.Laps.ToString();
                            widgetMaster.Update(WidgetType.CurrentLap);
                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_12");
                            break;
                        case RaceMode.Maddness:

                            race.GameMode = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_40");
                            race.isSpecialMode = true;

                            txtVueltas.Text = string.Format("0/{0}", config.Laps.ToString()); ;
                            widgetMaster.Update(WidgetType.CurrentLap);
                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_12");
                            break;
                        // Online leaves txtVueltas and the lap widget untouched and uses a fixed,
                        // untranslated mode name.
                        case RaceMode.Online:

                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_12");

                            race.GameMode = "OnLine";
                            race.isSpecialMode = false;

                            config.SafetyCar = true;
                            break;
                        case RaceMode.FormulaE:

                            race.GameMode = "Formula E";
                            race.isSpecialMode = true;
                            race.Laps = Int32.MaxValue;
                            config.Laps = Int32.MaxValue;

                            txtVueltas.Text = "00:00:00";
                            widgetMaster.Update(WidgetType.CurrentLap);
                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_23");

                            config.SafetyCar = true;

                            break;
                        case RaceMode.Hunting:

                            race.GameMode = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_47");
                            race.isSpecialMode = true;
                            txtVueltas.Text = string.Format("0/{0}", config.Laps.ToString()); ;
                            widgetMaster.Update(WidgetType.CurrentLap);
                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_12");

                            config.SafetyCar = true;

                            break;
                        case RaceMode.Classification:

                            race.GameMode = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_51");
                            race.isSpecialMode = false;

                            txtVueltas.Text = "00:00:00";
                            widgetMaster.Update(WidgetType.CurrentLap);

                            // Like Time mode it runs without a lap limit, but it is the only case
                            // that turns the safety car off.
                            race.Laps = Int32.MaxValue;
                            config.Laps = Int32.MaxValue;
                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_23");

                            config.SafetyCar = false;

                            break;
                        case RaceMode.Ice:

                            race.GameMode = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_69");
                            race.isSpecialMode = false;

                            txtVueltas.Text = string.Format("0/{0}", config.Laps.ToString()); ;
                            widgetMaster.Update(WidgetType.CurrentLap);
                            txtLapsTitle.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_12");
                            break;
                        // Classic, Training and any other value change nothing here, so the mode
                        // name, special-mode flag and labels keep whatever values they already
                        // had.
                        case RaceMode.Classic:

                            break;
                        case RaceMode.Training:
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Resets one driver's per-race state and writes its car settings. Cars that need changes
        /// are marked through anyConfig. Regular cars and the phantom safety car get the full
        /// setup; other phantoms only get hard tyres and full braking. ClassicManage runs after
        /// either branch.
        /// </summary>
        public async Task LoadDriversConfig(Drivers d)
        {

            bool anyConfig = false;
            if (d.GeneralStatus == null)
            {
                d.GeneralStatus = new GeneralStatus();

            }

            d.DriverRaceScreen = appGlobalSettings.DriverRaceScreen;

            // Guest drivers get a black border when coloured borders are on and white when they
            // are off. Other drivers get their own colour when coloured borders are on and white
            // when they are off.
            d.BorderColor = d.Invitado ? appGlobalSettings.DriverRaceColor ? "Black" : "White" : appGlobalSettings.DriverRaceColor ? d.Color : "White";


            d.DriverImageSetting = appGlobalSettings.DriverImage;


            // A car left in training mode gets FINF "0" and the flag is cleared; this also counts
            // as a change that needs syncing.
            if (d.GeneralStatus.Training)
            {
                anyConfig = true;
                await BluetoothManager.WriteCarSetting(d, "FINF", "0");
                d.GeneralStatus.Training = false;
            }

            if (!d.Phantom || d.PhantomSafetyCar)
            {
                if (d.GeneralStatus.NoFuel)
                {
                    anyConfig = true;
                    await BluetoothManager.WriteCarSetting(d, "GASO", "0");
                    d.GeneralStatus.NoFuel = false;
                }


                if (d.GeneralStatus.Stopped)
                {
                    anyConfig = true;
                    await BluetoothManager.WriteCarSetting(d, "LIBRE");
                    d.GeneralStatus.Stopped = false;
                }

                // Fuel is shown scaled by 100, so a GasoilQuantity of 0.5 displays as 50.
                d.GasoilShow = d.GasoilQuantity * 100;

                d.speedPenalty = 0;

                d.frenoPenalty = 0;
                d.lastSpeed = 0;
                d.lastFreno = 0;

                d.Active = true;

                SetGasoil(d);

                // Online, the starting tyre comes from the selected car's TyreS1; otherwise tyre 3
                // is always used.
                SetNewTyre(d, PurchaseService.online ? GetTyre(d.SelectedCar.TyreS1).Type : GetTyre(3).Type, true);

                d.TyreShow = 100;

                if (!d.Junior)
                {


                    // In simulation the speed and brake come from the penalty values just reset to
                    // 0, so both end at 1 after the zero checks below. Outside simulation they
                    // come from the car's speed limit and brake.
                    if (config.Simulation)
                    {
                        d.currentSpeed = d.speedPenalty;
                        d.currentFreno = d.frenoPenalty;
                    }
                    else
                    {
                        d.currentSpeed = d.SelectedCar.SpeedLimit;
                        d.currentFreno = d.SelectedCar.Brake;
                    }


                    // FormulaE caps the speed at 75 whatever the car allows. Ice sets the speed to
                    // 100 and the brake to 0, which the zero check then raises to 1.
                    if (config.RaceMode == RaceMode.FormulaE)
                    {
                        d.currentSpeed = 75;
                    }

                    if (config.RaceMode == RaceMode.Ice)
                    {
                        d.currentSpeed = 100;
                        d.currentFreno = 0;
                    }
                }
                else
                {
                    // Junior drivers ignore the car's settings: the speed comes from JuniorSpeed
                    // and the brake is fixed at 100.
                    d.currentSpeed = Convert.ToInt32(d.JuniorSpeed);
                    d.currentFreno = 100;
                }

                // A zero speed or brake is raised to 1, so the values sent to the car are at least
                // 1 whenever they start at zero.
                if (d.currentSpeed == 0)
                {
                    d.currentSpeed = 1;
                }

                if (d.currentFreno == 0)
                {
                    d.currentFreno = 1;
                }
                if (config.RaceMode == RaceMode.FormulaE)
                {
                    // FormulaE starts each driver with a "00:00" message, and every other mode
                    // clears it.
                    d.Message = "00:00";
                }
                else
                {
                    d.Message = string.Empty;
                }
                


                // Compares what the car last reported with the values just computed; any mismatch
                // in power, brake or lights counts as a pending change.
                if (d.GeneralStatus.Power != d.currentSpeed)
                {
                    anyConfig = true;
                }

                if (d.GeneralStatus.Brake != d.currentFreno)
                {
                    anyConfig = true;
                }

                if (d.GeneralStatus.LightsOn != d.Lights)
                {
                    anyConfig = true;
                }

                // Only a linked track takes the settings and empties the queue that enables it again.
                if (anyConfig && BluetoothManager.connected)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStart.Text = Evvilio.Helper.ResourceManagerHelper.GetTranslation("RaceManagerPage_20");
                        btnStart.IsEnabled = false;
                    });
                }


                // These writes run whether or not anyConfig is set, and GASO "0" is sent again
                // even if the no-fuel branch above already sent it.
                await WriteCarREDUVariables(d);
                await WriteCarFRENOVariables(d);
                await LightsManagement(d);
                await BluetoothManager.WriteCarSetting(d, "GASO", "0");
            }
            else
            {
                // Phantom cars that are not the safety car skip the speed and fuel setup and only
                // get hard tyres at 100 and a FRENO value of 100.
                SetNewTyre(d, enumTyre.Duro, true);
                d.TyreShow = 100;
                await BluetoothManager.WriteCarSetting(d, "FRENO", "100");
            }

            // Runs for every driver, phantom or not, after that driver's own writes have been
            // awaited.
            await ClassicManage();
        }
        private void OnTimerEventHandler(object sender, int e)
        {
        }

        private void Context_Disappearing(object sender, EventArgs e)
        {
        }
    }
}
