/*
 * Backs a settings page. It loads the stored configuration row into bindable properties, writes
 * them back on save, and runs the page's maintenance actions. The constructor is handed the page
 * itself. It finds named controls on that page, builds the option lists and commands, and sets up
 * a navigation bar with a save button. Each time the page appears, the view model subscribes to
 * Bluetooth messages and calls LoadData, which fills every property from ConfigController and then
 * reloads the error lap times; disappearing drops the subscription. The remaining commands back up
 * to or restore from the server, wipe local tables, reset the configuration, upload flagged lap
 * times and play background music. Those commands share the page reference, the IsBusy guard and
 * two picker flags that swallow a picker's first selection event.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Mopups.Services;
using Evvilio.Clases;
using Evvilio.Controls;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Platform.Services;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.Online;
using Evvilio.Views.NavigationBar;
using Evvilio.Views.QuickTourSteps;
using SyneDex.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Syncfusion.Maui.TabView;
using Syncfusion.Maui.Sliders;
using Newtonsoft.Json;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// Every property below stores its value through the base SetProperty under its own name.
    /// LoadData fills the properties from a ConfigDB row, and _SaveCommand copies them back field
    /// by field, so a new setting needs a line in both places.
    /// </summary>
    public class SettingsViewModel : MasterViewModel
    {
        /// <summary>
        /// Position in Languages. LoadData sets 0 when the stored language is "es" and 1 for
        /// anything else, matching the order of the Languages list.
        /// </summary>
        public int SelectedIndexLanguage
        {
            get { return this.selectedindexlanguage; }
            set { this.SetProperty(ref this.selectedindexlanguage, value, "SelectedIndexLanguage"); }
        }

        /// <summary>
        /// Saved as ConfigDB.VSC. It is loaded from that same column, so it is the picker index and
        /// not the option text.
        /// </summary>
        public int SelectedIndexVSC
        {
            get { return this.selectedindexvsc; }
            set { this.SetProperty(ref this.selectedindexvsc, value, "SelectedIndexVSC"); }
        }

        public int VSCSpeed
        {
            get { return this.vscspeed; }
            set { this.SetProperty(ref this.vscspeed, value, "VSCSpeed"); }
        }

        /// <summary>
        /// Index into the items of the pickerMusic picker. Index 0 counts as "no background music"
        /// in saving, selecting and playing.
        /// </summary>
        public int SelectedIndexMusic
        {
            get { return this.selectedindexmusic; }
            set { this.SetProperty(ref this.selectedindexmusic, value, "SelectedIndexMusic"); }
        }

        /// <summary>
        /// True when any error lap time exists in the database, whether or not it belongs to the
        /// logged-in user. LoadErrorTimes sets it.
        /// </summary>
        public bool HasErrorTimes
        {
            get { return this.hasErrorTimes; }
            set { this.SetProperty(ref this.hasErrorTimes, value, "HasErrorTimes"); }
        }

        public bool Simulation
        {
            get { return this.simulation; }
            set { this.SetProperty(ref this.simulation, value, "Simulation"); }
        }

        public int SimulationSpeedReference
        {
            get { return this.simulationspeedreference; }
            set { this.SetProperty(ref this.simulationspeedreference, value, "SimulationSpeedReference"); }
        }

        public int SimulationFuelConsumption
        {
            get { return this.simulationfuelconsumption; }
            set { this.SetProperty(ref this.simulationfuelconsumption, value, "SimulationFuelConsumption"); }
        }

        public int SimulationTyreExtraSoftConsumption
        {
            get { return this.simulationtyreextrasoftconsumption; }
            set { this.SetProperty(ref this.simulationtyreextrasoftconsumption, value, "SimulationTyreExtraSoftConsumption"); }
        }

        public int SimulationTyreSoftConsumption
        {
            get { return this.simulationtyresoftconsumption; }
            set { this.SetProperty(ref this.simulationtyresoftconsumption, value, "SimulationTyreSoftConsumption"); }
        }

        public int SimulationTyreIntermediateConsumption
        {
            get { return this.simulationtyreintermediateconsumption; }
            set { this.SetProperty(ref this.simulationtyreintermediateconsumption, value, "SimulationTyreIntermediateConsumption"); }
        }

        public int SimulationTyreHardConsumption
        {
            get { return this.simulationtyrehardconsumption; }
            set { this.SetProperty(ref this.simulationtyrehardconsumption, value, "SimulationTyreHardConsumption"); }
        }

        public int SimulationTyreRainConsumption
        {
            get { return this.simulationtyrerainconsumption; }
            set { this.SetProperty(ref this.simulationtyrerainconsumption, value, "SimulationTyreRainConsumption"); }
        }

        public int FuelTankLaps
        {
            get { return this.fueltanklaps; }
            set { this.SetProperty(ref this.fueltanklaps, value, "FuelTankLaps"); }
        }

        public int PenaltyFuelSizeTank
        {
            get { return this.penaltyfuelsizetank; }
            set { this.SetProperty(ref this.penaltyfuelsizetank, value, "PenaltyFuelSizeTank"); }
        }

        public int PenaltyTyreExtraSoftConsumption
        {
            get { return this.penaltytyreextrasoftconsumption; }
            set { this.SetProperty(ref this.penaltytyreextrasoftconsumption, value, "PenaltyTyreExtraSoftConsumption"); }
        }

        public int PenaltyTyreSoftConsumption
        {
            get { return this.penaltytyresoftconsumption; }
            set { this.SetProperty(ref this.penaltytyresoftconsumption, value, "PenaltyTyreSoftConsumption"); }
        }

        public int PenaltyTyreIntermediateConsumption
        {
            get { return this.penaltytyreintermediateconsumption; }
            set { this.SetProperty(ref this.penaltytyreintermediateconsumption, value, "PenaltyTyreIntermediateConsumption"); }
        }

        public int PenaltyTyreHardConsumption
        {
            get { return this.penaltytyrehardconsumption; }
            set { this.SetProperty(ref this.penaltytyrehardconsumption, value, "PenaltyTyreHardConsumption"); }
        }

        public int PenaltyTyreRainConsumption
        {
            get { return this.penaltytyrerainconsumption; }
            set { this.SetProperty(ref this.penaltytyrerainconsumption, value, "PenaltyTyreRainConsumption"); }
        }

        /// <summary>
        /// Also written straight to the database by _TyreChangeTimeCommand from the tyre-time
        /// slider, which does not go through this property.
        /// </summary>
        public int TyreChangeSeconds
        {
            get { return this.tyrechangeseconds; }
            set { this.SetProperty(ref this.tyrechangeseconds, value, "TyreChangeSeconds"); }
        }

        public int BoxMinimalTime
        {
            get { return this.boxminimaltime; }
            set { this.SetProperty(ref this.boxminimaltime, value, "BoxMinimalTime"); }
        }

        /// <summary>
        /// The only double among the numeric settings; it maps to ConfigDB.LapMinimalTime
        /// unchanged.
        /// </summary>
        public double LapMinimalTime
        {
            get { return this.lapminimaltime; }
            set { this.SetProperty(ref this.lapminimaltime, value, "LapMinimalTime"); }
        }

        public int BoxPenalizationLaps
        {
            get { return this.boxpenalizationlaps; }
            set { this.SetProperty(ref this.boxpenalizationlaps, value, "BoxPenalizationLaps"); }
        }

        public int BoxPenalizationTime
        {
            get { return this.boxpenalizationtime; }
            set { this.SetProperty(ref this.boxpenalizationtime, value, "BoxPenalizationTime"); }
        }

        public int FinalizeSelectionMode
        {
            get { return this.finalizeselectionmode; }
            set { this.SetProperty(ref this.finalizeselectionmode, value, "FinalizeSelectionMode"); }
        }

        public float SpeechSpeed
        {
            get { return this.speechspeed; }
            set { this.SetProperty(ref this.speechspeed, value, "SpeechSpeed"); }
        }

        public float SpeechRate
        {
            get { return this.speechrate; }
            set { this.SetProperty(ref this.speechrate, value, "SpeechRate"); }
        }

        public float SpeechVolume
        {
            get { return this.speechvolume; }
            set { this.SetProperty(ref this.speechvolume, value, "SpeechVolume"); }
        }

        /// <summary>
        /// Kept on a scale ten times the audio volume. Every call into AudioService divides it by
        /// 10 as a float, so 7 becomes a volume of 0.7.
        /// </summary>
        public float MusicVolume
        {
            get { return this.musicvolume; }
            set { this.SetProperty(ref this.musicvolume, value, "MusicVolume"); }
        }

        public bool SoundVueltaRapida
        {
            get { return this.soundvueltarapida; }
            set { this.SetProperty(ref this.soundvueltarapida, value, "SoundVueltaRapida"); }
        }

        public bool SoundUltimaVuelta
        {
            get { return this.soundultimavuelta; }
            set { this.SetProperty(ref this.soundultimavuelta, value, "SoundUltimaVuelta"); }
        }

        public bool SoundBox
        {
            get { return this.soundbox; }
            set { this.SetProperty(ref this.soundbox, value, "SoundBox"); }
        }

        public bool SoundVSC
        {
            get { return this.soundvsc; }
            set { this.SetProperty(ref this.soundvsc, value, "SoundVSC"); }
        }

        public bool SoundCambioLider
        {
            get { return this.soundcambiolider; }
            set { this.SetProperty(ref this.soundcambiolider, value, "SoundCambioLider"); }
        }

        public bool SoundPenalizacion
        {
            get { return this.soundpenalizacion; }
            set { this.SetProperty(ref this.soundpenalizacion, value, "SoundPenalizacion"); }
        }

        public bool SoundGanador
        {
            get { return this.soundganador; }
            set { this.SetProperty(ref this.soundganador, value, "SoundGanador"); }
        }

        public bool SoundEspeciales
        {
            get { return this.soundespeciales; }
            set { this.SetProperty(ref this.soundespeciales, value, "SoundEspeciales"); }
        }

        public bool SoundTiempo
        {
            get { return this.soundtiempo; }
            set { this.SetProperty(ref this.soundtiempo, value, "SoundTiempo"); }
        }

        public int FuelEmptyMode
        {
            get { return this.fuelemptymode; }
            set { this.SetProperty(ref this.fuelemptymode, value, "FuelEmptyMode"); }
        }

        public int TyreEmptyMode
        {
            get { return this.tyreemptymode; }
            set { this.SetProperty(ref this.tyreemptymode, value, "TyreEmptyMode"); }
        }

        public int WrongTyreSpeed
        {
            get { return this.wrongtyrespeed; }
            set { this.SetProperty(ref this.wrongtyrespeed, value, "WrongTyreSpeed"); }
        }

        public int WeatherChangeSpeed
        {
            get { return this.weatherchangespeed; }
            set { this.SetProperty(ref this.weatherchangespeed, value, "WeatherChangeSpeed"); }
        }

        public bool DriverRaceScreen
        {
            get { return this.diverracescreen; }
            set { this.SetProperty(ref this.diverracescreen, value, "DriverRaceScreen"); }
        }

        public bool DriverRaceColor
        {
            get { return this.diverracecolor; }
            set { this.SetProperty(ref this.diverracecolor, value, "DriverRaceColor"); }
        }

        public bool DriverImage
        {
            get { return this.diverimage; }
            set { this.SetProperty(ref this.diverimage, value, "DriverImage"); }
        }

        public int SelectedTab
        {
            get { return this.selectedtab; }
            set { this.SetProperty(ref this.selectedtab, value, "SelectedTab"); }
        }

        public int WebSocketPort
        {
            get { return this.websocketport; }
            set { this.SetProperty(ref this.websocketport, value, "WebSocketPort"); }
        }

        /// <summary>
        /// Held as an int so the page can bind it, though the config column is a bool. Loading maps
        /// true to 1 and false to 0, and saving treats any nonzero value as true.
        /// </summary>
        public int PhantomAuto
        {
            get { return this.phantomAuto; }
            set { this.SetProperty(ref this.phantomAuto, value, "PhantomAuto"); }
        }

        /// <summary>
        /// Bluetooth messages received while the page is visible, one Info per message, appended by
        /// OnNewBLMessage.
        /// </summary>
        public ObservableCollection<Models.Info> ListData
        {
            get { return this.listData; }
            set { this.SetProperty(ref this.listData, value, "ListData"); }
        }

        /// <summary>
        /// The logged-in user's error lap times, rebuilt by LoadErrorTimes. _UploadCommand looks
        /// rows up here by ID.
        /// </summary>
        public ObservableCollection<Track_Time> ListTimes
        {
            get { return this.listTimes; }
            set { this.SetProperty(ref this.listTimes, value, "ListTimes"); }
        }

        /// <summary>
        /// Re-raises a change for the ListTimes property whenever items are added or the list is
        /// cleared. Bindings that only watch the property therefore also see changes to its
        /// contents.
        /// </summary>
        private void ListTimes_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("ListTimes");
        }

        /// <summary>
        /// Same relay as for ListTimes, so each Bluetooth message appended to ListData raises a
        /// change for the ListData property.
        /// </summary>
        private void ListData_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("ListData");
        }

        /// <summary>
        /// Creates both collections and hooks their change handlers. It must run before
        /// LoadErrorTimes or OnNewBLMessage touch the lists. A second call replaces the lists, and
        /// the handlers stay attached to the old instances as well as the new ones.
        /// </summary>
        public void Init()
        {
            this.ListTimes = new ObservableCollection<Track_Time>();
            this.ListTimes.CollectionChanged += ListTimes_CollectionChanged;
            this.ListData = new ObservableCollection<Models.Info>();
            this.ListData.CollectionChanged += ListData_CollectionChanged;
        }

        /// <summary>
        /// The page binds to these commands. The constructor assigns each one to an async method
        /// and awaits that method inside the command's lambda, and each method catches its own
        /// exceptions.
        /// </summary>
        public Command LoadItemsCommand { get; set; }
        public Command SelectLanguage { get; set; }
        public Command VideoCommand { get; set; }
        public Command UploadCommand { get; set; }
        public Command SelectAudioCommand { get; set; }
        public Command BackupCommand { get; set; }
        public Command RestoreCommand { get; set; }
        public Command DeleteAllCommand { get; set; }
        public Command TyreChangeTimeCommand { get; set; }
        public Command SelectTabCommand { get; set; }
        public Command SaveCommand { get; set; }
        public Command RecoverSettingsCommand { get; set; }
        public Command SendCommand { get; set; }
        public Command RestartAnalogicCommand { get; set; }
        public Command PlayCommand { get; set; }


        /// <summary>
        /// Option lists for the pickers. All four are built once in the constructor and never
        /// change afterwards.
        /// </summary>
        public ObservableCollection<Language> Languages { get; }
        public ObservableCollection<Language> VSCOptions { get; }
        public ObservableCollection<Language> FinalizeModeOptions { get; }
        public ObservableCollection<Language> FuelEmptyOptions { get; }
        /// <summary>
        /// Assigned and run inside _DeleteAllCommand to start the race-screen quick tour after a
        /// full wipe.
        /// </summary>
        public ICommand ShowQuickTourCommand { get; set; }

        int selectedindexlanguage;
        int selectedindexvsc;
        int vscspeed;
        int selectedindexmusic;
        bool hasErrorTimes;
        bool simulation;
        int simulationspeedreference;
        int simulationfuelconsumption;
        int simulationtyreextrasoftconsumption;
        int simulationtyresoftconsumption;
        int simulationtyreintermediateconsumption;
        int simulationtyrehardconsumption;
        int simulationtyrerainconsumption;
        int fueltanklaps;
        int penaltyfuelsizetank;
        int penaltytyreextrasoftconsumption;
        int penaltytyresoftconsumption;
        int penaltytyreintermediateconsumption;
        int penaltytyrehardconsumption;
        int penaltytyrerainconsumption;
        int tyrechangeseconds;
        int boxminimaltime;
        double lapminimaltime;
        int boxpenalizationlaps;
        int boxpenalizationtime;
        int finalizeselectionmode;
        float speechspeed;
        float speechrate;
        float speechvolume;
        float musicvolume;
        bool soundvueltarapida;
        bool soundultimavuelta;
        bool soundbox;
        bool soundvsc;
        bool soundcambiolider;
        bool soundpenalizacion;
        bool soundganador;
        bool soundespeciales;
        bool soundtiempo;
        int fuelemptymode;
        int tyreemptymode;
        int wrongtyrespeed;
        int weatherchangespeed;
        bool diverracescreen;
        bool diverracecolor;
        bool diverimage;
        int selectedtab;
        int websocketport;
        int phantomAuto;
        ObservableCollection<Models.Info> listData;

        private ObservableCollection<Track_Time> listTimes;
        /// <summary>
        /// The page this view model drives. Every control lookup uses FindByName on it, so the
        /// names used here must match the names declared on the page.
        /// </summary>
        private ContentPage Context;

        /// <summary>
        /// Buttons that show a busy indicator while backup, restore or delete-all runs. Each
        /// command sets IsBusy before its work and clears it in a finally block.
        /// </summary>
        private ButtonWithActivityIndicator ProcessButtonB;
        private ButtonWithActivityIndicator ProcessButtonR;
        private ButtonWithActivityIndicator ProcessButtonV;
        private ButtonWithActivityIndicator ProcessButtonDeleteAll;

        /// <summary>
        /// The tab view and the eight buttons that act as its tab headers, recoloured by
        /// _SelectTabCommand.
        /// </summary>
        private SfTabView cTabView;
        private Button btnOpc0;
        private Button btnOpc1;
        private Button btnOpc2;
        private Button btnOpc3;
        private Button btnOpc4;
        private Button btnOpc5;
        private Button btnOpc6;
        private Button btnOpc7;
        /// <summary>
        /// Both flags make the first selection event of their picker a no-op. LoadData sets the
        /// language flag to true, but only the first _SelectAudioCommand call sets the music flag.
        /// </summary>
        private bool languagePickerCkicked = false;
        private bool musicPickerCkicked = false;

        /// <summary>
        /// The page must already contain the named controls when this runs, because they are all
        /// resolved once here and kept in fields.
        /// </summary>
        public SettingsViewModel(ContentPage context)
        {
            Context = context;
            ProcessButtonB = Context.FindByName<ButtonWithActivityIndicator>("ProcessButtonB");
            ProcessButtonR = Context.FindByName<ButtonWithActivityIndicator>("ProcessButtonR");
            ProcessButtonDeleteAll = Context.FindByName<ButtonWithActivityIndicator>("ButtonDeleteAll");

            // btnOpc0 to btnOpc7 must exist on the page because _SelectTabCommand recolours all
            // eight on every tab change.
            cTabView = Context.FindByName<SfTabView>("TabView");
            btnOpc0 = Context.FindByName<Button>("btnOpc0");
            btnOpc1 = Context.FindByName<Button>("btnOpc1");
            btnOpc2 = Context.FindByName<Button>("btnOpc2");
            btnOpc3 = Context.FindByName<Button>("btnOpc3");
            btnOpc4 = Context.FindByName<Button>("btnOpc4");
            btnOpc5 = Context.FindByName<Button>("btnOpc5");
            btnOpc6 = Context.FindByName<Button>("btnOpc6");
            btnOpc7 = Context.FindByName<Button>("btnOpc7");

            Data = false;
            // Both handlers stay attached for the page's lifetime. As a result, every appearance
            // reloads the settings and each disappearance drops the Bluetooth subscription.
            Context.Appearing += Context_Appearing;
            Context.Disappearing += Context_Disappearing;


            // The order matters. Index 0 is "es" and index 1 is "en", which matches both the
            // mapping in LoadData and the Languages[picker.SelectedIndex] lookup in
            // _SelectLanguageCommand.
            Languages = new ObservableCollection<Language>
            {
                new Language { DisplayName = "Español", ShortName = "es"},
                new Language { DisplayName = "English", ShortName = "en"}
            };

            // Two options whose display and short names are the same translated text. The text is
            // read once at construction, so a later language change does not relabel these options
            // on an existing instance.
            VSCOptions = new ObservableCollection<Language>
            {
                new Language { DisplayName = ResourceManagerHelper.GetTranslation("SettingsPage_26",false), ShortName = ResourceManagerHelper.GetTranslation("SettingsPage_26",false)},
                new Language { DisplayName = ResourceManagerHelper.GetTranslation("SettingsPage_27",false), ShortName = ResourceManagerHelper.GetTranslation("SettingsPage_27",false)}
            };

            FinalizeModeOptions = new ObservableCollection<Language>
            {
                new Language { DisplayName = ResourceManagerHelper.GetTranslation("SettingsPage_34",false), ShortName = ResourceManagerHelper.GetTranslation("SettingsPage_34",false)},
                new Language { DisplayName = ResourceManagerHelper.GetTranslation("SettingsPage_35",false), ShortName = ResourceManagerHelper.GetTranslation("SettingsPage_35",false)}
            };

            FuelEmptyOptions = new ObservableCollection<Language>
            {
                new Language { DisplayName = ResourceManagerHelper.GetTranslation("SettingsPage_36",false), ShortName = ResourceManagerHelper.GetTranslation("SettingsPage_36",false)},
                new Language { DisplayName = ResourceManagerHelper.GetTranslation("SettingsPage_37",false), ShortName = ResourceManagerHelper.GetTranslation("SettingsPage_37",false)}
            };

            // Parameterised commands are Command<int> or Command<string>. The binding supplies a
            // track-time ID for video and upload, and a tab index string for tab selection.
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            SelectLanguage = new Command(async () => await _SelectLanguageCommand());
            this.VideoCommand = new Command<int>(async (id) => await _VideoCommand(id));
            this.UploadCommand = new Command<int>(async (id) => await _UploadCommand(id));
            SelectAudioCommand = new Command(async () => await _SelectAudioCommand());
            this.BackupCommand = new Command(async () => await _BackupCommand());
            this.RestoreCommand = new Command(async () => await _RestoreCommand());
            this.DeleteAllCommand = new Command(async () => await _DeleteAllCommand());
            TyreChangeTimeCommand = new Command(async () => await _TyreChangeTimeCommand());
            SelectTabCommand = new Command<string>(async (index) => await _SelectTabCommand(index));
            SaveCommand = new Command(async () => await _SaveCommand());
            RecoverSettingsCommand = new Command(async () => await _RecoverSettingsCommand());
            SendCommand = new Command(async () => await OnSend());
            RestartAnalogicCommand = new Command(async () => await OnRestartAnalogic());
            PlayCommand = new Command(async () => await _PlayCommand());


            // SaveCommand must already exist here because the navigation bar's single right-hand
            // button is bound to it. The bar is initialised with the translated title and a
            // transparent colour.
            CustomNavigationBar customNavigationBar = Context.FindByName<CustomNavigationBar>("CustomNavigation");
            ObservableCollection<NavigationBarCommand> rightButtons = new ObservableCollection<NavigationBarCommand>();

            rightButtons.Add(new NavigationBarCommand { Icon = "navsave", Text = ResourceManagerHelper.GetTranslation("General_Save",false), Command = SaveCommand});
            customNavigationBar.Initialize(true, ResourceManagerHelper.GetTranslation("Settings_Title",false), rightButtons, Colors.Transparent);


            // Runs last, so the lists exist before the page's first Appearing triggers LoadData
            // and LoadErrorTimes.
            Init();
        }

        /// <summary>
        /// Wraps each incoming Bluetooth message text in an Info and appends it to the visible log.
        /// </summary>
        private void OnNewBLMessage(object sender, string msg)
        {
            ListData.Add(new Models.Info() { msg = msg });
        }

        /// <summary>
        /// An async void event handler. It subscribes to Bluetooth messages first so that messages
        /// arriving during the load still reach the log, then awaits the full settings load.
        /// </summary>
        private async void Context_Appearing(object sender, EventArgs e)
        {
            BluetoothManager.OnBLMessage += OnNewBLMessage;
            await ExecuteLoadItemsCommand();
        }

        /// <summary>
        /// Removes the subscription added in Context_Appearing. Because the two events alternate,
        /// the handler is never attached more than once.
        /// </summary>
        private void Context_Disappearing(object sender, EventArgs e)
        {
            BluetoothManager.OnBLMessage -= OnNewBLMessage;
        }

        /// <summary>
        /// Sends a raw command over Bluetooth from the test controls. When the car picker shows
        /// "SYSTEM", only the upper-cased command goes to the system channel. Otherwise the car,
        /// the upper-cased command and the value are sent to that car. A null selection or null
        /// entry text throws inside the try, and nothing is sent.
        /// </summary>
        async Task OnSend()
        {
            try
            {
                Picker pickerCar = Context.FindByName<Picker>("pickerCoche");
                Entry txtCommand = Context.FindByName<Entry>("txtCommand");
                Entry txtValue = Context.FindByName<Entry>("txtValue");
                if (pickerCar.SelectedItem.ToString() != "SYSTEM")
                {
                    await BluetoothManager.WriteDirectTesting(pickerCar.SelectedItem.ToString(), txtCommand.Text.ToUpper(), txtValue.Text);                   
                }
                else
                    await BluetoothManager.WriteDirectSYSTEMTesting(txtCommand.Text.ToUpper());

            }
            catch (Exception ex)
            {

            }
        }

        async Task OnRestartAnalogic()
        {
        }

        /// <summary>
        /// Page load entry point used by LoadItemsCommand and Context_Appearing. It delegates to
        /// LoadData and discards any exception.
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

        /// <summary>
        /// Saves only the language. Each call reads a fresh config row, changes its Language column
        /// and writes it back, so other unsaved edits on the page are not stored by this call.
        /// </summary>
        protected async Task _SelectLanguageCommand()
        {
            try
            {
                // A call before the stored language is loaded (the picker's first binding) only
                // sets the flag and returns without writing. Once loaded, every selection is stored.
                if (this.languagePickerCkicked == false)
                {
                    this.languagePickerCkicked = true;
                    return;
                }

                // The picker index is used directly as an index into Languages. A SelectedIndex of
                // -1 throws here, and the catch swallows it without saving.
                var picker = Context.FindByName<Picker>("pickerLanguages");
                Language selectedLanguage = Languages[picker.SelectedIndex];

                var cultureInfo = new CultureInfo(selectedLanguage.ShortName);

                ConfigDB item = await new ConfigController().Get();
                item.Language = selectedLanguage.ShortName;

                await new ConfigController().Update(item);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Reads the current stored row and overwrites every setting shown on the page before
        /// writing it back once. Columns that the page does not edit keep their stored values.
        /// </summary>
        protected async Task _SaveCommand()
        {
            try
            {     
                var pickerVSC = Context.FindByName<Picker>("pickerVSC");

                ConfigDB item = await new ConfigController().Get();
                item.VSC = this.SelectedIndexVSC;
                item.VSCSpeed = this.VSCSpeed;
                item.TyreChangeSeconds = this.TyreChangeSeconds;
                item.Simulation = this.Simulation;
                item.SimulationSpeedReference = this.SimulationSpeedReference;
                item.SimulationFuelConsumption = this.SimulationFuelConsumption;
                item.SimulationTyreExtraSoftConsumption = this.SimulationTyreExtraSoftConsumption;
                item.SimulationTyreSoftConsumption = this.SimulationTyreSoftConsumption;
                item.SimulationTyreIntermediateConsumption = this.SimulationTyreIntermediateConsumption;
                item.SimulationTyreHardConsumption = this.SimulationTyreHardConsumption;
                item.SimulationTyreRainConsumption = this.SimulationTyreRainConsumption;
                item.FuelTankLaps = this.FuelTankLaps;
                item.PenaltyFuelSizeTank = this.PenaltyFuelSizeTank;
                item.PenaltyTyreExtraSoftConsumption = this.PenaltyTyreExtraSoftConsumption;
                item.PenaltyTyreSoftConsumption = this.PenaltyTyreSoftConsumption;
                item.PenaltyTyreIntermediateConsumption = this.PenaltyTyreIntermediateConsumption;
                item.PenaltyTyreHardConsumption = this.PenaltyTyreHardConsumption;
                item.PenaltyTyreRainConsumption = this.PenaltyTyreRainConsumption;
                item.LapMinimalTime = this.LapMinimalTime;
                item.BoxMinimalTime = this.BoxMinimalTime;
                item.BoxPenalizationLaps = this.BoxPenalizationLaps;
                item.BoxPenalizationTime = this.BoxPenalizationTime;
                item.FinalizeSelectionMode = this.FinalizeSelectionMode;
                item.SpeechSpeed = this.SpeechSpeed;
                item.SpeechRate = this.SpeechRate;
                item.SpeechVolume = this.SpeechVolume;
                item.MusicVolume = this.MusicVolume;
                item.SoundVueltaRapida = SoundVueltaRapida;
                item.SoundUltimaVuelta = SoundUltimaVuelta;
                item.SoundBox = SoundBox;
                item.SoundVSC = SoundVSC;
                item.SoundCambioLider = SoundCambioLider;
                item.SoundPenalizacion = SoundPenalizacion;
                item.SoundGanador = SoundGanador;
                item.SoundEspeciales = SoundEspeciales;
                item.SoundTiempo = SoundTiempo;
                item.FuelEmptyMode = this.FuelEmptyMode;
                item.TyreEmptyMode = this.TyreEmptyMode;
                item.WrongTyreSpeed = this.WrongTyreSpeed;
                item.WeatherChangeSpeed = this.WeatherChangeSpeed;
                item.DriverRaceScreen = this.DriverRaceScreen;
                item.DriverRaceColor = this.DriverRaceColor;
                item.DriverImage = this.DriverImage;
                item.WebSocketPort = this.WebSocketPort;
                // Converts the int binding back to the bool column: 0 becomes false and any other
                // value becomes true.
                item.PhantomAuto = this.PhantomAuto != 0;

                // Background music starts as off. Only a music picker index other than 0 turns it
                // on, stores the lower-cased track name and updates the matching GlobalSettings
                // fields. With index 0, SelectedMusic keeps its stored value.
                item.BackgroundMusic = false;

                var picker = Context.FindByName<Picker>("pickerMusic");

                if (picker.SelectedIndex != 0)
                {
                    item.SelectedMusic = picker.SelectedItem.ToString().ToLower();
                    item.BackgroundMusic = true;
                    GlobalSettings.BackgroundMusic = true;
                    GlobalSettings.SelectedMusic = picker.SelectedItem.ToString().ToLower();

                }

                if (item.BackgroundMusic)
                {
                    // Applies the new volume right away, but only when music is on. MusicVolume 4
                    // becomes a volume of 0.4.
                    AudioService.SetVolume(MusicVolume / 10);
                }
                

                await new ConfigController().Update(item);

                // The saved row is broadcast under "MODIFY_SETTINGS" only after the database
                // update, so subscribers receive the values that were stored. A confirmation
                // dialog follows.
                MessagingCenter.Send(item, "MODIFY_SETTINGS");
                await MopupService.Instance.PushAsync(new CustomDialogPage("INFO", ResourceManagerHelper.GetTranslation("General_ApplyChanges", false), false, true));
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Switches the tab and highlights its header button. The index arrives as a string from
        /// the binding, and Convert.ToInt32 turns "3" into 3. "HideOsNavigationBar" is sent before
        /// the UI work.
        /// </summary>
        protected async Task _SelectTabCommand(String index)
        {
            try
            {
                MessagingCenter.Send<object>(this, "HideOsNavigationBar");

                // The UI changes run on the main thread. All eight header buttons are painted
                // white, then the selected one is painted e2e2e2. An index outside 0 to 7 still
                // moves the tab view but leaves every button white.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    int index_int = Convert.ToInt32(index);
                    var indexValue = cTabView.SelectedIndex = index_int;
                    btnOpc0.BackgroundColor = Color.FromHex("FFFFFF");
                    btnOpc1.BackgroundColor = Color.FromHex("FFFFFF");
                    btnOpc2.BackgroundColor = Color.FromHex("FFFFFF");
                    btnOpc3.BackgroundColor = Color.FromHex("FFFFFF");
                    btnOpc4.BackgroundColor = Color.FromHex("FFFFFF");
                    btnOpc5.BackgroundColor = Color.FromHex("FFFFFF");
                    btnOpc6.BackgroundColor = Color.FromHex("FFFFFF");
                    btnOpc7.BackgroundColor = Color.FromHex("FFFFFF");

                    switch (index_int)
                    {
                        case 0:
                            btnOpc0.BackgroundColor = Color.FromHex("e2e2e2");
                            break;
                        case 1:
                            btnOpc1.BackgroundColor = Color.FromHex("e2e2e2");
                            break;
                        case 2:
                            btnOpc2.BackgroundColor = Color.FromHex("e2e2e2");
                            break;
                        case 3:
                            btnOpc3.BackgroundColor = Color.FromHex("e2e2e2");
                            break;
                        case 4:
                            btnOpc4.BackgroundColor = Color.FromHex("e2e2e2");
                            break;
                        case 5:
                            btnOpc5.BackgroundColor = Color.FromHex("e2e2e2");
                            break;
                        case 6:
                            btnOpc6.BackgroundColor = Color.FromHex("e2e2e2");
                            break;
                        case 7:
                            btnOpc7.BackgroundColor = Color.FromHex("e2e2e2");
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Writes the tyre-change time straight from the slider without waiting for Save. It then
        /// broadcasts the row the same way _SaveCommand does.
        /// </summary>
        protected async Task _TyreChangeTimeCommand()
        {
            try
            {
                var rangeSlider = Context.FindByName<SfSlider>("rangeSliderTimeTires");

                ConfigDB item = await new ConfigController().Get();
                // Convert.ToInt32 rounds half to even, so a slider value of 4.5 stores 4 and 5.5
                // stores 6.
                item.TyreChangeSeconds = Convert.ToInt32(rangeSlider.Value);


                await new ConfigController().Update(item);

                MessagingCenter.Send(item, "MODIFY_SETTINGS");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Handles a music picker change. Only index 0, meaning no music, is acted on here: music
        /// is switched off, the item text is stored lower-cased, and the volume is set to 0. For
        /// any other index the row is written back unchanged, and music is switched on later by
        /// _SaveCommand.
        /// </summary>
        protected async Task _SelectAudioCommand()
        {
            try
            {
                // Unlike the language flag, LoadData never sets this flag. The first music
                // selection event of each view model is therefore always ignored.
                if (this.musicPickerCkicked == false)
                {
                    this.musicPickerCkicked = true;
                    return;
                }

                var picker = Context.FindByName<Picker>("pickerMusic");

                ConfigDB item = await new ConfigController().Get();

                if (picker.SelectedIndex == 0)
                {
                    item.BackgroundMusic = false;
                    item.SelectedMusic = picker.SelectedItem.ToString().ToLower();
                    GlobalSettings.BackgroundMusic = false;
                    GlobalSettings.SelectedMusic = picker.SelectedItem.ToString().ToLower();
                    AudioService.SetVolume(0);

                }

                await new ConfigController().Update(item);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Previews the selected music at the current volume. Index 0 plays nothing. Index 1 always
        /// plays the track named "trigger" whatever its label says. Other indices play the
        /// lower-cased item text.
        /// </summary>
        private async Task _PlayCommand()
        {
            try
            {
                var picker = Context.FindByName<Picker>("pickerMusic");

                if (picker.SelectedIndex != 0)
                {
                    if (picker.SelectedIndex == 1)
                        AudioService.ChangeBackgroundMusic("trigger", (MusicVolume / 10));
                    else
                        AudioService.ChangeBackgroundMusic(picker.SelectedItem.ToString().ToLower(), (MusicVolume / 10));
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Uploads all local data as one backup. A session must be online and
        /// PurchaseService.online must be true, or a dialog explains why and the method returns.
        /// Nothing is read or sent until the user confirms the yes/no dialog.
        /// </summary>
        protected async Task _BackupCommand()
        {
            try
            {
                if (Models.SessionData.IsOnline == false)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ONLINEPASS", false), ResourceManagerHelper.GetTranslation("General_NOLOGIN", false), false, true));
                    return;
                }

                if (PurchaseService.online == false)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ONLINEPASS", false), ResourceManagerHelper.GetTranslation("General_ONLINEPASSERROR", false), false, true));
                    return;
                }

                // Set only after both checks pass. The finally block clears the busy state on
                // every exit path, including the early returns above.
                ProcessButtonB.IsBusy = true;
                CustomDialogPage popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("SettingsPage_2", false), ResourceManagerHelper.GetTranslation("SettingsPage_10", false), yesNoBtnVisible: true);
                await MopupService.Instance.PushAsync(popup, true);

                // PopupClosedTask completes when the dialog closes. Here true means the user chose
                // yes, and any other answer ends the method with no upload.
                bool control = await popup.PopupClosedTask;
                if (control)
                {
                    // CARS

                    CarController controller = new CarController();
                    List<CarDB> cars = await controller.GetList();

                    DriverController controllerD = new DriverController();
                    List<DriverDB> drivers = await controllerD.GetList();

                    TrackController controllerT = new TrackController();
                    List<TrackDB> tracks = await controllerT.GetList();

                    PhantomController controllerP = new PhantomController();
                    List<PhantomDB> phantoms = await controllerP.GetList();

                    MandoController controllerM = new MandoController();
                    List<MandoDB> controllers = await controllerM.GetList();

                    // Lap times marked Online are removed, so only local-only times go into the
                    // backup.
                    List<TrackTimeDB> times = await controllerT.GetListTrackTimes();
                    times.RemoveAll(x=>x.Online == true);

                    ConfigController controllerC = new ConfigController();
                    ConfigDB config = await controllerC.Get();

                    RaceResultsController controllerR = new RaceResultsController();
                    List<RaceResultsDB> raceResult = await controllerR.GetList();

                    WidgetController controllerW = new WidgetController();
                    List<WidgetProfileDB> widgets = await controllerW.GetList();

                    ServiceConnect<bool> connectBackupData = new ServiceConnect<bool>();

                    // Each table is serialised to its own JSON string. The wrapper is then
                    // serialised again, so each field reaches the server as a string of JSON.
                    // _RestoreCommand deserialises each field separately to match this format.
                    string garageData = JsonConvert.SerializeObject(cars);
                    string driversData = JsonConvert.SerializeObject(drivers);
                    string circuitsData = JsonConvert.SerializeObject(tracks);
                    string phantomData = JsonConvert.SerializeObject(phantoms);
                    string controllerData = JsonConvert.SerializeObject(controllers);
                    string timeData = JsonConvert.SerializeObject(times);
                    string configData = JsonConvert.SerializeObject(config);
                    string raceResultData = JsonConvert.SerializeObject(raceResult);
                    string widgetsData = JsonConvert.SerializeObject(widgets);



                    BackupViewModel viewModelBackup = new BackupViewModel() { garage = garageData, drivers = driversData, circuits = circuitsData, phantom = phantomData, 
                        controller = controllerData, time = timeData, config = configData, raceResult = raceResultData, widgets = widgetsData
                    };
                    string dataJson = JsonConvert.SerializeObject(viewModelBackup);

                    // The boolean from the post picks between the success dialog and the error
                    // dialog. An exception anywhere above shows the same error dialog through the
                    // catch.
                    bool resultGet = await connectBackupData.PostDataAsync("api/Profile/Backup", dataJson, true);
                    if (resultGet)
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("SettingsPage_12", false), ResourceManagerHelper.GetTranslation("SettingsPage_17", false), false, true));
                    }
                    else
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("RegisterPage_25", false), false, true));

                    }
                }

            }
            catch (Exception e)
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("RegisterPage_25", false), false, true));
            }
            finally
            {
                ProcessButtonB.IsBusy = false;
            }
        }

        /// <summary>
        /// Replaces local data with the server backup. The busy indicator is set before the online
        /// checks, so it also shows briefly on the early returns, and the finally block clears it.
        /// </summary>
        protected async Task _RestoreCommand()
        {
            try
            {
                ProcessButtonR.IsBusy = true;

                if (Models.SessionData.IsOnline == false)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ONLINEPASS", false), ResourceManagerHelper.GetTranslation("General_NOLOGIN", false), false, true));
                    return;
                }

                if (PurchaseService.online == false)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ONLINEPASS", false), ResourceManagerHelper.GetTranslation("General_ONLINEPASSERROR", false), false, true));
                    return;
                }

                CustomDialogPage popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("SettingsPage_2", false), ResourceManagerHelper.GetTranslation("SettingsPage_11", false), yesNoBtnVisible: true);
                await MopupService.Instance.PushAsync(popup, true);

                bool control = await popup.PopupClosedTask;
                if (control)
                {
                    // Fetches the backup saved by _BackupCommand. A null result shows the restore
                    // error dialog and leaves local data untouched.
                    ServiceConnect<SyneDex.Entities.Backup> backupConnect = new ServiceConnect<SyneDex.Entities.Backup>();

                    SyneDex.Entities.Backup resultGet = await backupConnect.RefreshDataAsync("api/Profile/RestoreBackup", "", true);
                    if (resultGet != null)
                    {
                        // Each table is emptied before its field is deserialised. A field that
                        // deserialises to null leaves that table empty. A malformed field throws
                        // after earlier tables are already replaced, and the catch then shows the
                        // error dialog.
                        CarController carController = new CarController();
                        await carController.DeleteAll();

                        var cars = JsonConvert.DeserializeObject<List<CarDB>>(resultGet.garage);

                        if (cars != null)
                        {
                            foreach (var item in cars)
                            {
                                await carController.Insert(item);
                            }
                        }




                        DriverController driversController = new DriverController();
                        await driversController.DeleteAll();

                        var drivers = JsonConvert.DeserializeObject<List<DriverDB>>(resultGet.drivers);

                        if (drivers != null)
                        {
                            foreach (var item in drivers)
                            {
                                await driversController.Insert(item);
                            }
                        }



                        TrackController tracksController = new TrackController();
                        await tracksController.DeleteAll();

                        var circuits = JsonConvert.DeserializeObject<List<TrackDB>>(resultGet.circuits);

                        if (circuits != null)
                        {
                            foreach (var item in circuits)
                            {
                                await tracksController.Insert(item);
                            }
                        }



                        PhantomController phantomsController = new PhantomController();
                        await phantomsController.DeleteAll();

                        var phantom = JsonConvert.DeserializeObject<List<PhantomDB>>(resultGet.phantom);

                        if (phantom != null)
                        {
                            foreach (var item in phantom)
                            {
                                await phantomsController.Insert(item);
                            }
                        }


                        MandoController controllersController = new MandoController();
                        await controllersController.DeleteAll();

                        var controller = JsonConvert.DeserializeObject<List<MandoDB>>(resultGet.controller);

                        if (controller != null)
                        {
                            foreach (var item in controller)
                            {
                                await controllersController.Insert(item);
                            }
                        }


                        // Lap times are cleared with the track controller's DeleteAllTimes and
                        // reinserted through the same track controller.
                        await tracksController.DeleteAllTimes();

                        var times = JsonConvert.DeserializeObject<List<TrackTimeDB>>(resultGet.time);

                        if (times != null)
                        {
                            foreach (var item in times)
                            {
                                await tracksController.Insert(item);
                            }
                        }


                        RaceResultsController raceResultController = new RaceResultsController();
                        await raceResultController.DeleteAll();

                        var raceResult = JsonConvert.DeserializeObject<List<RaceResultsDB>>(resultGet.raceResult);

                        if (raceResult != null)
                        {
                            foreach (var item in raceResult)
                            {
                                await raceResultController.Insert(item);
                            }
                        }


                        WidgetController widgetsController = new WidgetController();
                        await widgetsController.DeleteAll();

                        var widgets = JsonConvert.DeserializeObject<List<WidgetProfileDB>>(resultGet.widgets);

                        if (widgets != null)
                        {
                            foreach (var item in widgets)
                            {
                                await widgetsController.Insert(item);
                            }
                        }

                        // The configuration is replaced only when the backup carries a non-empty
                        // config string; otherwise the local settings stay. After inserting the
                        // restored row, LoadData refreshes the page from it.
                        if(string.IsNullOrEmpty(resultGet.config) == false)
                        {
                            ConfigController configController = new ConfigController();
                            await configController.DeleteAll();


                            var config = resultGet.config;

                            if (config != null)
                            {
                                var json = JsonConvert.DeserializeObject<ConfigDB>(config);

                                await configController.Insert(json);

                                await LoadData();
                            }

                            
                        }

                        // Tells listeners to drop all racing cars. An empty CarDB is passed as the
                        // message payload, since the restored cars replace the old ones.
                        MessagingCenter.Send(new CarDB(), "REMOVE_ALLRACINGCAR");

                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("SettingsPage_12", false), ResourceManagerHelper.GetTranslation("SettingsPage_13", false), false, true));
                    }
                    else
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("SettingsPage_14", false), false, true));

                    }
                }
            }
            catch (Exception e)
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("SettingsPage_14", false), false, true));
            }
            finally
            {
                ProcessButtonR.IsBusy = false;
            }
        }

        /// <summary>
        /// Wipes local data after a yes/no confirmation. Bluetooth is disconnected first, and then
        /// every table listed below is emptied. The configuration is reset to defaults instead of
        /// being deleted, so a config row still exists afterwards.
        /// </summary>
        private async Task _DeleteAllCommand()
        {
            try
            {
                ProcessButtonDeleteAll.IsBusy = true;
                CustomDialogPage popup = new CustomDialogPage(
                ResourceManagerHelper.GetTranslation("CarPage_DeleteTitle", false),
                ResourceManagerHelper.GetTranslation("PhantomsPage_3", false),
                yesNoBtnVisible: true
                );
                await MopupService.Instance.PushAsync(popup, true);

                bool control = await popup.PopupClosedTask;
                if (control)
                {
                    await BluetoothManager.Disconnect();



                    // 4. Limpiar la base de datos
                    await new Evvilio.Models.Database.CarController().DeleteAll();
                    // Car assignments are cleared by their own call, in addition to the car rows.
                    await new Evvilio.Models.Database.CarController().DeleteAllAssigment();
                    await new Evvilio.Models.Database.DriverController().DeleteAll();
                    await new Evvilio.Models.Database.TrackController().DeleteAll();
                    await new Evvilio.Models.Database.PhantomController().DeleteAll();
                    await new Evvilio.Models.Database.MandoController().DeleteAll();
                    await new Evvilio.Models.Database.TrackController().DeleteAllTimes();
                    await new Evvilio.Models.Database.CircuitController().DeleteAll();
                    await new Evvilio.Models.Database.RaceConfigController().DeleteAll();
                    await new Evvilio.Models.Database.YeelightController().DeleteAll();
                    // Only SetDefaultConfig runs here, while _RecoverSettingsCommand runs
                    // DeleteAll before SetDefaultConfig.
                    await new Evvilio.Models.Database.ConfigController().SetDefaultConfig();
                    await new Evvilio.Models.Database.WidgetController().DeleteAll();


                    // 5. Eliminar racessingcar de la carrera

                    MessagingCenter.Send(new CarDB(), "REMOVE_ALLRACINGCAR");

                    //3. Mostrar de nuevo QuickTour de RaceScreen

                    var quickTourLauncher = QuickTourBuilder<RaceQuickTourStep1PopUp>.Initialize()
                        .Next(new RaceQuickTourStep2PopUp(), false)
                        .Next(new RaceQuickTourStep3PopUp(), false)
                        .Next(new RaceQuickTourStep6PopUp(), false)
                        .Next(new RaceQuickTourStep4PopUp(), false)
                        .Build();

                    // The tour is built with its steps in Next order: 1, 2, 3, 6, then 4. A new
                    // command is assigned and executed at once, so the tour starts right after the
                    // wipe.
                    ShowQuickTourCommand = new Command(async () => { await quickTourLauncher.LaunchAsync(); });
                    ShowQuickTourCommand.Execute(null);

                }
            }
            catch (Exception e)
            {

            }
            finally
            {
                ProcessButtonDeleteAll.IsBusy = false;
            }
        }

        /// <summary>
        /// Resets the settings after confirmation. It deletes the config rows, writes defaults,
        /// reloads the page and then broadcasts a freshly read row under "MODIFY_SETTINGS" so that
        /// listeners get the defaults.
        /// </summary>
        private async Task _RecoverSettingsCommand()
        {
            try
            {
                CustomDialogPage popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("SettingsPage_87", false),
                    ResourceManagerHelper.GetTranslation("SettingsPage_88", false), yesNoBtnVisible: true);
                await MopupService.Instance.PushAsync(popup, true);

                bool control = await popup.PopupClosedTask;
                if (control)
                {
                    ConfigController ctrl = new ConfigController();
                    await ctrl.DeleteAll();
                    await ctrl.SetDefaultConfig();
                    await LoadData();

                    MessagingCenter.Send(await ctrl.Get(), "MODIFY_SETTINGS");
                }

            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Asks the server for the video address of a lap time by ID, for example
        /// "api/Track/GetVideo?id=12". A null answer does nothing; otherwise the player page is
        /// pushed on the page's navigation stack.
        /// </summary>
        public async Task _VideoCommand(int ID)
        {
            try
            {
                ServiceConnect<string> service = new ServiceConnect<string>();
                string videoURL = await service.RefreshDataAsync("api/Track/GetVideo?id=" + ID.ToString(), "", true);

                if (videoURL != null)
                {
                    await Context.Navigation.PushAsync(new VideoPlayerPage(videoURL));
                }
            }
            catch (Exception e)
            { }
        }

        /// <summary>
        /// Uploads one error lap time after confirmation. The inner try makes a failure after
        /// confirmation show the error dialog. The outer catch covers the confirmation dialog
        /// itself and stays silent.
        /// </summary>
        public async Task _UploadCommand(int ID)
        {
            try
            {
                CustomDialogPage popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("SettingsPage_7", false),
                    ResourceManagerHelper.GetTranslation("SettingsPage_15", false), yesNoBtnVisible: true);
                await MopupService.Instance.PushAsync(popup, true);

                bool control = await popup.PopupClosedTask;
                if (control)
                {
                    try
                    {
                        // The row comes from ListTimes, not the database. First throws when no row
                        // has this ID, which lands in the inner catch and shows the error dialog.
                        Track_Time time = ListTimes.Where(d => d.ID == ID).First();
                        ServiceConnect<bool> service = new ServiceConnect<bool>();
                        string itemJson = JsonConvert.SerializeObject(time);
                        bool serviceResult = await service.PostDataAsync("api/Track/AddNewTime", itemJson, true);
                        if (serviceResult)
                        {
                            // After a successful post the local row is deleted by ID, and the list
                            // is rebuilt so the uploaded time disappears from the page.
                            TrackController controller = new TrackController();
                            await controller.Delete(new TrackTimeDB() { ID = time.ID });
                            await LoadErrorTimes();
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("SettingsPage_12", false), ResourceManagerHelper.GetTranslation("SettingsPage_16", false), false, true));

                        }
                        else
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("RegisterPage_25", false), false, true));
                        }
                    }
                    catch (Exception e)
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("RegisterPage_25", false), false, true));
                    }
                }
            }
            catch (Exception e)
            { }
        }

        /// <summary>
        /// Fills every property from the stored config row. IsBusy acts as a re-entry guard: a call
        /// made while another load is running returns at once without loading. The finally block
        /// clears the guard even when an exception is swallowed.
        /// </summary>
        public async Task LoadData()
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                ConfigController controller = new ConfigController();
                ConfigDB item = await controller.Get();

                // Cargar datos del item
                if (item.Language == "es")
                {
                    // Any stored language other than "es", including null, selects index 1. The
                    // flag is set after this assignment, and any language selection made after
                    // that point is saved.
                    SelectedIndexLanguage = 0;
                }
                else
                {
                    SelectedIndexLanguage = 1;
                }
                languagePickerCkicked = true;

                SelectedIndexVSC = item.VSC;
                VSCSpeed = item.VSCSpeed;
                TyreChangeSeconds = item.TyreChangeSeconds;

                Simulation = item.Simulation;
                SimulationSpeedReference = item.SimulationSpeedReference;
                SimulationFuelConsumption = item.SimulationFuelConsumption;
                SimulationTyreExtraSoftConsumption = item.SimulationTyreExtraSoftConsumption;
                SimulationTyreSoftConsumption = item.SimulationTyreSoftConsumption;
                SimulationTyreIntermediateConsumption = item.SimulationTyreIntermediateConsumption;
                SimulationTyreHardConsumption = item.SimulationTyreHardConsumption;
                SimulationTyreRainConsumption = item.SimulationTyreRainConsumption;
                FuelTankLaps = item.FuelTankLaps;
                PenaltyFuelSizeTank = item.PenaltyFuelSizeTank;
                PenaltyTyreExtraSoftConsumption = item.PenaltyTyreExtraSoftConsumption;
                PenaltyTyreSoftConsumption = item.PenaltyTyreSoftConsumption;
                PenaltyTyreIntermediateConsumption = item.PenaltyTyreIntermediateConsumption;
                PenaltyTyreHardConsumption = item.PenaltyTyreHardConsumption;
                PenaltyTyreRainConsumption = item.PenaltyTyreRainConsumption;

                BoxMinimalTime = item.BoxMinimalTime;
                BoxPenalizationLaps = item.BoxPenalizationLaps;
                BoxPenalizationTime = item.BoxPenalizationTime;

                LapMinimalTime = item.LapMinimalTime;
                FinalizeSelectionMode = item.FinalizeSelectionMode;

                SpeechSpeed = item.SpeechSpeed;
                SpeechRate = item.SpeechRate;
                SpeechVolume = item.SpeechVolume;
                MusicVolume = item.MusicVolume;

                SoundVueltaRapida = item.SoundVueltaRapida;
                SoundUltimaVuelta = item.SoundUltimaVuelta;
                SoundBox = item.SoundBox;
                SoundVSC = item.SoundVSC;
                SoundCambioLider = item.SoundCambioLider;
                SoundPenalizacion = item.SoundPenalizacion;
                SoundGanador = item.SoundGanador;
                SoundEspeciales = item.SoundEspeciales;
                SoundTiempo = item.SoundTiempo;

                FuelEmptyMode = item.FuelEmptyMode;
                TyreEmptyMode = item.TyreEmptyMode;

                WrongTyreSpeed = item.WrongTyreSpeed;
                WeatherChangeSpeed = item.WeatherChangeSpeed;

                DriverRaceScreen = item.DriverRaceScreen;
                DriverRaceColor = item.DriverRaceColor;
                DriverImage = item.DriverImage;

                WebSocketPort = item.WebSocketPort;
                // Maps the bool column to the int binding: true becomes 1 and false becomes 0.
                PhantomAuto = item.PhantomAuto ? 1 : 0;
                
                // Finds the stored track by comparing each picker item in lower case with
                // SelectedMusic. With items "Off", "Alpha", "Beta" and stored "beta", the loop
                // stops at index 2 and marks music on. If nothing matches, SelectedIndexMusic
                // keeps its previous value.
                var picker = Context.FindByName<Picker>("pickerMusic");

                int index = 0;

                foreach (var itemMusic in picker.Items)
                {

                    if (itemMusic.ToLower() == item.SelectedMusic)
                    {

                        SelectedIndexMusic = index;
                        

                        // Only the local row copy is changed, and it is not written back here. Its
                        // BackgroundMusic value decides whether the volume is applied below.
                        if (index != 0)
                            item.BackgroundMusic = true;
                        else
                            item.BackgroundMusic = false;

                        break;
                    }


                    index++;

                }


                if (item.BackgroundMusic)
                {
                    // Applies the stored volume only when music is on, using the same divide-by-10
                    // scale as saving.
                    AudioService.SetVolume(MusicVolume / 10);
                }


                // Runs inside the try and before IsBusy is cleared, so a failure here is swallowed
                // like any other load error.
                await LoadErrorTimes();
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
        /// Rebuilds ListTimes from the database without an IsBusy guard. LoadData calls it, and so
        /// does _UploadCommand after a successful upload.
        /// </summary>
        public async Task LoadErrorTimes()
        {
            TrackController trackController = new TrackController();
            List<TrackTimeDB> timesWithError = await trackController.GetTrackTimesWithError();

            // Clearing first means a failed or empty query leaves an empty list rather than stale
            // rows.
            ListTimes.Clear();
            // The flag follows the count before filtering by user, so error times of any user
            // raise it.
            HasErrorTimes = timesWithError.Count() > 0;
            // With no logged-in user the list stays empty, even when HasErrorTimes is true.
            if (SessionData.Logged_User != null)
            {
                foreach (var item in timesWithError.Where(d=>d.USERID == Models.SessionData.Logged_User.ID))
                {
                    // Copies the six fields the page and the upload use into a Track_Time. The ID
                    // kept here lets _UploadCommand find and delete the database row later.
                    var myItem = new Track_Time();
                    myItem.ID = item.ID;
                    myItem.TRACKID = item.TRACKID;
                    myItem.Time = item.Time;
                    myItem.Description = item.Description;
                    myItem.Video = item.Video;
                    myItem.Speed = item.Speed;

                    ListTimes.Add(myItem);
                }
            }


        }
    }
}
