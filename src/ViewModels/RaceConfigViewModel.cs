/*
 * Backs a race settings page. The constructor copies a RaceConfig into bindable properties and
 * wires named steppers and a slider on the page so that user changes flow back into those
 * properties. It then switches options off based on Bluetooth pit and update state and on the race
 * mode. While the page is shown, OnHasPit can switch more options off. The OK button in the
 * navigation bar runs ChangeModeCommand, which writes the properties back into the same
 * RaceConfig, stores it as JSON under a numeric key per mode, broadcasts it and leaves the page.
 */
using Microsoft.Maui.Controls;
using Evvilio.Clases;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.Sliders;
using System.Collections.ObjectModel;
using Mopups.Services;
using Microsoft.Maui.ApplicationModel;
using Newtonsoft.Json;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// Each private field below backs one bindable property. Most of the initializer defaults are
    /// replaced in the constructor by values from the RaceConfig; the pursuit, lap-attack, timer
    /// and special flags only change when the race mode or config says so.
    /// </summary>
    public class RaceConfigViewModel : MasterViewModel
    {
        private int laps = 10;
        private int minutes = 5;
        private bool free = false;
        private bool yellowflag = true;
        private bool ispursuit = false;
        private bool istimer = false;
        private bool islapattack = false;
        private bool hasPIT = false;
        private int juniorSpeed = 20;
        private bool gasoil = true;
        private int gasoilquantity = 100;
        private bool weight = true;
        private bool tyres = true;
        private int tyresquanity=100;
        private bool drs = true;
        private bool spoiler = true;
        private bool lights = true;
        private bool weather = true;
        private bool safetycar = true;
        private int safetyDQF = 5;
        private bool iacross = true;
        private bool isspecial = false;
        private bool simulation = false;
        private bool junior=false;
        private int rainprobability=0;
        private bool penalty = false;
        private int phantomstartinglaps=1;
        private int phantomReduceSpeedLaps = 1;
        /// <summary>
        /// The page given to the constructor: its named controls are looked up once, its Navigation
        /// is used to leave or reset, and its Disappearing event ends the pit subscription.
        /// </summary>
        private ContentPage Context;
        /// <summary>
        /// The same instance that was passed in is changed on save and sent in the message, so any
        /// caller holding it sees the saved values.
        /// </summary>
        private RaceConfig raceConfig;
        /// <summary>
        /// Controls fetched by name from the page; their change events are the only path by which
        /// slider and stepper input reaches the numeric properties.
        /// </summary>
        private SfSlider rangeSlider;
        private Stepper countVueltas;
        private Stepper countTiempo;
        private Stepper phantomStartingLaps;
        private Stepper phantomReduceSpeed;

        public int Laps { get => laps;
            set
            {
                SetProperty(ref laps, value);
            }
        }
        public int Minutes { get => minutes;
            set {
                SetProperty(ref minutes, value);
            }
        }
        public bool Free
        {
            get => free;
            set {
                SetProperty(ref free, value);
            }
        }
        /// <summary>
        /// The setter writes the field without SetProperty, so no change notification is raised
        /// when code sets it; the value is still saved by ChangeModeCommand.
        /// </summary>
        public bool YellowFlag { get => yellowflag; 
            set { 
                yellowflag = value;
            }
        }
        public bool IsPursuit { get => ispursuit;
            set {
                SetProperty(ref ispursuit, value);
            }
        }
        public bool isTimer { get => istimer;
            set
            {
                SetProperty(ref istimer, value);
            }
        }
        public bool IsLapAttack { 
            get => islapattack; 
            set{ 
                SetProperty(ref islapattack, value);
            }
        }
        /// <summary>
        /// The constructor and OnHasPit write the hasPIT field directly, so they never go through
        /// this setter.
        /// </summary>
        public bool HasPIT { get => hasPIT; set
            {
                hasPIT = value;
                SetProperty(ref hasPIT, value);
            }
        }
        public bool isSpecial { get => isspecial; set {
                SetProperty(ref isspecial, value);
            } 
        }
        public bool Simulation { get => simulation; set {
                SetProperty(ref simulation, value);
            } 
        }
        public bool Junior { get => junior; set {
                SetProperty(ref junior, value);
            }
        }
        public int JuniorSpeed { get => juniorSpeed;
            set {
                SetProperty(ref juniorSpeed, value);
            }
        }
        public bool Gasoil
        {
            get => gasoil;
            set
            {
                SetProperty(ref gasoil, value);
            }
        }
        public int GasoilQuantity
        {
            get => gasoilquantity;
            set
            {
                SetProperty(ref gasoilquantity, value);
            }
        }
        public bool Weight
        {
            get => weight;
            set
            {
                SetProperty(ref weight, value);
            }
        }
        public bool Tyres
        {
            get => tyres;
            set
            {
                SetProperty(ref tyres, value);
            }
        }
        public int TyresQuantity
        {
            get => tyresquanity;
            set
            {
                SetProperty(ref tyresquanity, value);
            }
        }
        public bool Drs
        {
            get => drs;
            set
            {
                SetProperty(ref drs, value);
            }
        }
        public bool Spoiler
        {
            get => spoiler;
            set
            {
                SetProperty(ref spoiler, value);
            }
        }
        public bool Lights
        {
            get => lights;
            set
            {
                SetProperty(ref lights, value);
            }
        }
        public bool Weather
        {
            get => weather;
            set
            {
                SetProperty(ref weather, value);
            }
        }
        public int RainProbability
        {
            get => rainprobability;
            set
            {
                SetProperty(ref rainprobability, value);
            }
        }
        public bool SafetyCar
        {
            get => safetycar;
            set
            {
                SetProperty(ref safetycar, value);
            }
        }
        public int SafetyDQF
        {
            get => safetyDQF;
            set
            {
                SetProperty(ref safetyDQF, value);
            }
        }
        public bool IACross
        {
            get => iacross;
            set
            {
                SetProperty(ref iacross, value);
            }
        }
        /// <summary>
        /// Mirrors PurchaseService.online at the moment it is read; the save step uses it to decide
        /// whether the chosen rain probability is kept.
        /// </summary>
        public bool HasPremium
        {
            get
            {
                if (!PurchaseService.online)
                    return false;
                else
                    return true;
            }
        }
        
        /// <summary>
        /// Like YellowFlag, assigned without change notification.
        /// </summary>
        public bool Penalty
        {
            get => penalty;
            set
            {
                penalty = value;
            }
        }
        public int PhantomStartingLaps
        {
            get => phantomstartinglaps;
            set
            {
                SetProperty(ref phantomstartinglaps, value);
            }
        }

        
        public int PhantomReduceSpeedLaps
        {
            get => phantomReduceSpeedLaps;
            set
            {
                SetProperty(ref phantomReduceSpeedLaps, value);
            }
        }

        /// <summary>
        /// Created in the constructor, where each wraps one of the private async methods below.
        /// </summary>
        public Command LoadItemsCommand { get; set; }
        public Command ModeSelectCommand { get; set;}
        public Command ChangeModeCommand { get; set; }
        public Command CloseCommand { get; set;}
        public Command JuniorCommand { get; set; }
        public Command FuelCommand { get; set;}
        public Command TyreCommand { get; set;}
        public Command SpoilerCommand { get; set;}
        public Command LightCommand { get; set;}
        public Command SafetyCarCommand { get; set;}
        public Command IACrossCommand { get; set;}
        public Command RefreshCommand { get; set;}

        /// <summary>
        /// The order of steps matters: the controls are wired first, saved values are copied in,
        /// then hardware and race-mode rules override them last.
        /// </summary>
        public RaceConfigViewModel(ContentPage context, RaceConfig raceConfig)
        {
            Context = context;
            Data = GlobalSettings.isAnalogic;

            // With no config the defaults of a fresh RaceConfig are shown, and that new instance
            // is the one saved later.
            if (raceConfig == null)
                raceConfig = new RaceConfig();

            this.raceConfig = raceConfig;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            ChangeModeCommand = new Command(async () => await _ChangeModeCommand());
            CloseCommand = new Command(async () => await _CloseCommand());
            ModeSelectCommand = new Command<string>(async (mode) => await _ModeSelectCommand(mode));
            RefreshCommand = new Command(async () => await _RefreshCommand());

            // The page must define controls with these exact names. Handlers are attached before
            // the controls get their values below, so setting a stepper's Value raises
            // ValueChanged and writes the same number back into the property.
            countVueltas = context.FindByName<Stepper>("stpVueltas");
            countVueltas.ValueChanged += CountVueltas_ValueChanged;

            countTiempo = context.FindByName<Stepper>("stpTimer");
            countTiempo.ValueChanged += CountTiempo_ValueChanged;

            rangeSlider = Context.FindByName<SfSlider>("rangeSlider");
            rangeSlider.ValueChanging += RangeSlider_ValueChanging;

            phantomStartingLaps = context.FindByName<Stepper>("stpPhantomStartingLaps");
            phantomStartingLaps.ValueChanged += PhantomStartingLaps_ValueChanged;

            phantomReduceSpeed = context.FindByName<Stepper>("stpPhantomReduceSpeed");
            phantomReduceSpeed.ValueChanged += PhantomReduceSpeed_ValueChanged;



            // Saved values are copied first so the Bluetooth and race-mode checks further down can
            // override Gasoil, Tyres, Spoiler, Laps and the timer flag.
            Simulation = raceConfig.Simulation;
            Gasoil = raceConfig.Gasoil;
            Tyres = raceConfig.Tyres;
            Spoiler = raceConfig.Spoiler;
            Junior = raceConfig.Junior;
            JuniorSpeed = raceConfig.JuniorSpeed;
            Lights = raceConfig.Lights;
            SafetyCar = raceConfig.SafetyCar;
            SafetyDQF = raceConfig.SafetyDQF;
            IACross = raceConfig.IACross;
            Laps = raceConfig.Laps;
            Minutes = raceConfig.Minutes;
            RainProbability = raceConfig.RainProbability;
            Free = raceConfig.Free;
            Weight = raceConfig.Weight;
            Drs = raceConfig.Drs;
            YellowFlag = raceConfig.YellowFlag;
            GasoilQuantity = raceConfig.GasoilQuantity;
            TyresQuantity = raceConfig.TyresQuantity;

            // A MAUI Stepper coerces Value into its Minimum to Maximum range, and the ValueChanged
            // handler then writes the clamped number back into Laps or Minutes. For example, a
            // saved 120 laps on a stepper whose Maximum is 99 ends up as 99.
            countVueltas.Value = Laps;
            countTiempo.Value= Minutes;
            // RainProbability was already assigned from the config above, so the property does not
            // depend on the slider raising an event here.
            rangeSlider.Value = raceConfig.RainProbability;

            PhantomStartingLaps = raceConfig.PhantomStartingLaps;
            PhantomReduceSpeedLaps = raceConfig.PhantomReduceSpeedLaps;

            Penalty = raceConfig.Penalty;

            // The page must contain a CustomNavigationBar named CustomNavigation. Its only button,
            // OK, saves through ChangeModeCommand.
            var navBar = Context.FindByName<CustomNavigationBar>("CustomNavigation");
            var commands = new ObservableCollection<NavigationBarCommand>();
            commands.Add(new NavigationBarCommand { Icon = "navsave", Text = "OK", Command = ChangeModeCommand });

            navBar.Initialize(true, ResourceManagerHelper.GetTranslation("RaceConfigPage_Title"), commands, Microsoft.Maui.Graphics.Color.FromHex("#C13635"));

            // The pit subscription made just below is removed again when the page disappears.
            Context.Disappearing += Context_Disappearing;
            BluetoothManager.OnHasPIT += OnHasPit;

            // Weather starts on whatever the saved value was; on save it is turned off again if
            // RainProbability is 0.
            Weather = true;

            // Reads as "not analog". The car list is fetched by blocking on Result. Only an empty
            // list, not a null one, shows the error popup and returns to the root page. The popup
            // push is not awaited, so the constructor keeps running.
            if(!GlobalSettings.isAnalogic == true)
            {
                CarController carDB = new CarController();
                List<Car>? vLista = carDB.GetSyncList().Result;

                if(vLista!=null && vLista.Count==0)
                {
                    MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("PhantomTrainingPage_3"), false, true), true);

                    MainThread.BeginInvokeOnMainThread(() => {

                        context.Navigation.PopToRootAsync();
                    });
                }
            }

            // Pit state is read once into the field, bypassing the HasPIT setter. Later changes
            // arrive through OnHasPit.
            hasPIT = BluetoothManager.hasPIT;

            // Without a pit, fuel and tyres are off. When BluetoothManager.isUpdated is false, the
            // spoiler is off as well.
            if(!hasPIT)
            {
                Gasoil = false;
                Tyres= false;
            }
            if (!BluetoothManager.isUpdated)
            {
                Gasoil = false;
                Tyres = false;
                Spoiler = false;
            }

            // Applied last, so these overrides win over saved values. For example, a saved Gasoil
            // true with mode Quick ends as false. Classification forces the timer on and Laps to
            // 1000. Modes not listed, such as Laps, Free and Online, keep their copied values.
            switch (this.raceConfig.RaceMode)
            {
                case Models.Race.RaceMode.Pursuit:
                    IsPursuit = true;
                    break;
                case Models.Race.RaceMode.LapAttack:
                    IsLapAttack = true;
                    break;
                case Models.Race.RaceMode.Time:
                    isTimer = true;
                    break;
                case Models.Race.RaceMode.Quick:
                    Gasoil = false;
                    Tyres = false;
                    Spoiler = false;
                    break;
                case Models.Race.RaceMode.Classic:
                    Gasoil = false;
                    Tyres = false;
                    Spoiler = false;
                    break;
                case Models.Race.RaceMode.Maddness:
                    Gasoil = false;
                    Tyres = false;
                    Spoiler = false;
                    break;
                case Models.Race.RaceMode.FormulaE:
                    isTimer = true;
                    Gasoil = false;
                    Tyres = false;
                    Spoiler = false;
                    break;
                case Models.Race.RaceMode.Hunting:
                    isTimer = false;
                    Gasoil = false;
                    Tyres = false;
                    Spoiler = false;
                    break;
                case Models.Race.RaceMode.Classification:
                    isTimer = true;
                    Laps = 1000;
                    break;
                case Models.Race.RaceMode.Ice:
                    isTimer = false;
                    Gasoil = false;
                    Tyres = false;
                    Spoiler = false;
                    break;
            }

            // Taken from the config as is, with no mode rule applied.
            isSpecial = this.raceConfig.isSpecial;


        }

        

        /// <summary>
        /// ValueChanging fires while the thumb is dragged, so RainProbability follows it live.
        /// Convert.ToInt32 rounds halves to even: 42.5 gives 42 and 43.5 gives 44.
        /// </summary>
        private void RangeSlider_ValueChanging(object sender, SliderValueChangingEventArgs e)
        {
            RainProbability = Convert.ToInt32(e.NewValue);
        }

        /// <summary>
        /// Stops pit notifications from reaching this view model once its page is no longer shown.
        /// </summary>
        private void Context_Disappearing(object sender, EventArgs e)
        {
            BluetoothManager.OnHasPIT -= OnHasPit;
        }

        /// <summary>
        /// The bool argument is stored as the pit flag. When it reports no pit lane, fuel, tyres and
        /// weather are turned off, and the spoiler too when the firmware is not updated. The work is marshalled to the main
        /// thread because the event may be raised from a Bluetooth callback.
        /// </summary>
        private void OnHasPit(object sender, bool value)
        {
            MainThread.BeginInvokeOnMainThread(() => {

                hasPIT = value;
                if (!value)
                {
                    Gasoil = false;
                    Tyres = false;
                    Weather = false;
                }
                if (!BluetoothManager.isUpdated)
                {
                    Gasoil = false;
                    Tyres = false;
                    Spoiler = false;
                    Weather = false;
                }

            });
        }

        /// <summary>
        /// Stepper values arrive as doubles and are converted with the same half-to-even rounding
        /// as the slider.
        /// </summary>
        private void CountVueltas_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            Laps = Convert.ToInt32(e.NewValue);
        }

        private void CountTiempo_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            Minutes = Convert.ToInt32(e.NewValue);
        }
        private void PhantomStartingLaps_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            PhantomStartingLaps = Convert.ToInt32(e.NewValue);
        }
        private void PhantomReduceSpeed_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            PhantomReduceSpeedLaps = Convert.ToInt32(e.NewValue);
        }

        /// <summary>
        /// Any exception from LoadData is written to debug output and not rethrown, so the command
        /// never faults.
        /// </summary>
        protected override async Task ExecuteLoadItemsCommand()
        {
            try
            {
                await LoadData();
                return;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Any exception is only logged. A failure before the navigation step leaves the page open,
        /// and a failure before the message leaves subscribers without the update.
        /// </summary>
        private async Task _ChangeModeCommand()
        {
            try
            {
                if (raceConfig == null)
                    raceConfig = new RaceConfig();
                raceConfig.Laps = Laps;
                raceConfig.Minutes = Minutes;
                raceConfig.Free = Free;
                raceConfig.Junior=Junior;
                raceConfig.Gasoil = Gasoil;
                raceConfig.Tyres = Tyres;
                raceConfig.Weight = Weight;
                raceConfig.Drs = Drs;
                raceConfig.Spoiler = Spoiler;
                raceConfig.Lights = Lights;
                raceConfig.Weather = Weather;
                raceConfig.GasoilQuantity = GasoilQuantity;
                raceConfig.TyresQuantity= TyresQuantity;
                raceConfig.isSpecial = isSpecial;
                // raceConfig.RaceMode is not changed here; it only selects the storage key below.
                raceConfig.isPursuit = IsPursuit;

                raceConfig.YellowFlag=YellowFlag;

                raceConfig.JuniorSpeed = JuniorSpeed;

                raceConfig.SafetyCar = SafetyCar;
                raceConfig.SafetyDQF = SafetyDQF;
                raceConfig.IACross = IACross;

                // Without premium the stored probability is 0 whatever the slider shows.
                raceConfig.RainProbability = HasPremium ? RainProbability : 0;
                raceConfig.Simulation = Simulation;
                raceConfig.PhantomStartingLaps = PhantomStartingLaps;
                raceConfig.PhantomReduceSpeedLaps = PhantomReduceSpeedLaps;
                raceConfig.Penalty = Penalty;
                // This tests the view-model value, not the stored one. With HasPremium false and
                // RainProbability 30, the config gets probability 0 but Weather keeps its current
                // value.
                if (RainProbability == 0)
                    raceConfig.Weather = false;

                // Numeric key of the database row for this mode, the one the mode popup
                // (RaceChangeModeViewModel) reads, for example Time to 1 (50 analog) and
                // Classification to 10. Classic, which the popup does not offer, keeps 0.
                int mode = 0;

                switch(raceConfig.RaceMode)
                {
                    case Models.Race.RaceMode.Laps:
                        { mode = 0; break; }
                    case Models.Race.RaceMode.Time:
                        { mode = GlobalSettings.isAnalogic ? 50 : 1;break;}
                    case Models.Race.RaceMode.Free:
                        { mode = 2; break;}
                    case Models.Race.RaceMode.Online:
                        { mode = 7; break;}
                    case Models.Race.RaceMode.Ice:
                        { mode = 11; break;}
                    case Models.Race.RaceMode.Quick:
                        { mode = 3;break;}
                    case Models.Race.RaceMode.LapAttack:
                        { mode = 4; break;}
                    case Models.Race.RaceMode.Pursuit:
                        { mode = 5; break;}
                    case Models.Race.RaceMode.Maddness:
                        { mode = 6; break;}
                    case Models.Race.RaceMode.FormulaE:
                        { mode = 8;break;}
                    case Models.Race.RaceMode.Hunting:
                        { mode = 9; break;}
                    case Models.Race.RaceMode.Classification:
                        { mode = 10; break; }
                    
                }

              
                // Acts as an upsert by mode key: an existing row only gets its Config JSON
                // replaced, otherwise a new row is inserted with Mode and Config. The JSON holds
                // the whole RaceConfig, RaceMode included.
                RaceConfigDB? x = await new RaceConfigController().Get(mode);
                if (x != null)
                {
                    string json = JsonConvert.SerializeObject(raceConfig);
                    x.Config = json;

                    await new RaceConfigController().Update(x);
                }
                else
                {
                    RaceConfigDB rcdb = new RaceConfigDB();
                    rcdb.Mode = mode;
                    string json = JsonConvert.SerializeObject(raceConfig);
                    rcdb.Config = json;

                    await new RaceConfigController().Insert(rcdb);
                }

                // Sent after the storage write, with the RaceConfig itself as sender under the
                // message name CHANGE_GAMEMODE, so subscribers receive this same instance.
                MessagingCenter.Send(raceConfig, "CHANGE_GAMEMODE");

                // Leaves the settings page only after the config has been stored and announced.
                await Context.Navigation.PopAsync();

            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Closes the topmost Mopups popup with animation; this is separate from the page
        /// navigation used on save.
        /// </summary>
        private async Task _CloseCommand()
        {
            await MopupService.Instance.PopAsync(true);
        }

        /// <summary>
        /// Sends the HPIT command with arguments "01" and an empty payload through
        /// BluetoothManager; no reply is awaited here.
        /// </summary>
        private async Task _RefreshCommand()
        {
            await BluetoothManager.Write("01", "HPIT", "");
        }

        private async Task _ModeSelectCommand(string mode)
        {
        }
        /// <summary>
        /// The IsBusy guard makes an overlapping call return at once, and the finally block clears
        /// the flag even when the body throws.
        /// </summary>
        public async Task LoadData()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
            }
            finally
            {
                IsBusy = false;
            }

        }

       
    }
}
