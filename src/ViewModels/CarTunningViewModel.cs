/*
 * Backs a car tuning page: it loads the synced cars and the phantom records for the connected
 * track into bindable collections, lets the page edit each car's settings, and writes them back on
 * save. The constructor wires the commands and builds a navigation bar whose save button runs
 * SaveCommand. It then creates the collections through Init and adds four tyre choices; every time
 * the page appears, LoadData reloads everything. LoadData fills ListPhantoms before the cars, so
 * each car's SelectedPhantomIndex is a position in that list. UpdateCar reads ListPhantoms at the
 * same position to get the phantom ID it stores, after checking how many cars have Phantom on.
 */
using Mopups.Services;
using Evvilio.Clases;
using Evvilio.Controls;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// ListData, Data and IsBusy used below are inherited from the base view model, with Car as the
    /// item type, as the typed lambdas show.
    /// </summary>
    public class CarTunningViewModel : BaseViewModel<Car>
    {
        public bool hasPremium;
        /// <summary>
        /// Only LoadData sets this, and only to true when PurchaseService.online is true; nothing
        /// in this class sets it back to false. Writing the public field hasPremium directly skips
        /// the change notification that SetProperty raises.
        /// </summary>
        public bool HasPremium
        {
            get
            {
                return hasPremium;
            }
            set
            {
                SetProperty(ref hasPremium, value);
            }
        }


        #region Attributes

        private ObservableCollection<Tyre> listTyre;
        public ObservableCollection<Tyre> ListTyres
        {
            get
            {
                return listTyre;
            }
            set
            {
                SetProperty(ref listTyre, value);
            }
        }

        /// <summary>
        /// Init attaches this to ListTyres, so every Add raises a ListTyres change; each of the
        /// four tyre Adds in the constructor raises it once.
        /// </summary>
        private void ListCars_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("ListTyres");
        }

        /// <summary>
        /// Init replaces this initial instance in the constructor, so the handler is attached to
        /// the replacement, not to this one.
        /// </summary>
        private ObservableCollection<PhantomDB> listPhantoms = new ObservableCollection<PhantomDB>();

        private void ListPhantoms_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("ListPhantoms");
        }

        public ObservableCollection<PhantomDB> ListPhantoms
        {
            get
            {
                return listPhantoms;
            }
            set
            {
                SetProperty(ref listPhantoms, value);
            }
        }

        /// <summary>
        /// Set by the focus command and consumed by _PhantomIDChangedCommand, so only the first
        /// phantom-ID change after each focus acts; changes with no focus before them are ignored.
        /// </summary>
        bool phantomTapped = false;

        #endregion

        #region Links
        /// <summary>
        /// The page supplies the named controls looked up below and the Appearing and Disappearing
        /// events this view model subscribes to.
        /// </summary>
        private ContentPage Context;
        #endregion

        #region Initilaizers
        public CarTunningViewModel(ContentPage context)
        {
            Context = context;
            // Data works as an "empty" flag: true until LoadData finds at least one car, and
            // checked afterwards to handle the empty case.
            Data = true;

            // Most change commands take the long ID of the car that raised them and look it up in
            // ListData.
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            LimitChangedCommand = new Command<long>(async (value) => await _LimitChangedCommand(value));
            BrakeChangedCommand = new Command<long>(async (value) => await _BrakeChangedCommand(value));
            SizeChangedCommand = new Command<long>(async (value) => await _SizeChangedCommand(value));
            LightsChangedCommand = new Command<long>(async (value) => await _LightsChangedCommand(value));
            PhantomChangedCommand = new Command<long>(async (value) => await _PhantomChangedCommand(value));
            PhantomIDChangedCommand = new Command<long>(async (value) => await _PhantomIDChangedCommand(value));
            InfoGasoilSizeCommand = new Command(async () => await _InfoGasoilSizeCommand());
            InfoTyreCommand = new Command(async () => await _InfoTyreCommand());
            PhantomFocusedCommand = new Command(async () => await _PhantomFocusedCommand());
            SaveCommand = new Command(async () => await UpdateCar());

            #region Navbar

            // The page must declare an element named "CustomNavigation"; otherwise Initialize
            // below is called on null and the constructor throws.
            CustomNavigationBar CustomNavigation = Context.FindByName<CustomNavigationBar>("CustomNavigation");
            ObservableCollection<NavigationBarCommand> ListCommands = new ObservableCollection<NavigationBarCommand>
            {
                new NavigationBarCommand
                {
                    Icon = "navsave",
                    Text = ResourceManagerHelper.GetTranslation("CarTunningPage_10"),
                    Command = SaveCommand,
                },
            };

            CustomNavigation.Initialize(true, ResourceManagerHelper.GetTranslation("CarTunningPage_01"), ListCommands, Color.FromHex("#C13635"));
            #endregion

            // Init must run before the tyre Adds because it creates ListTyres; calling it again
            // later replaces the list and discards the four tyres.
            Init();

            #region Tyres

            // Values 0 to 3 run from the softest to the hardest tyre. These descriptions are
            // literal text, not looked up through ResourceManagerHelper like the other strings.
            ListTyres.Add(new Tyre() { Value = 0, Image = "tyreextrasoft", Description = "15 vueltas | Sin penalización de freno" });
            ListTyres.Add(new Tyre() { Value = 1, Image = "tyresoft", Description = "20 vueltas | -20% de penalización de freno" });
            ListTyres.Add(new Tyre() { Value = 2, Image = "tyreintermediate", Description = "35 vueltas | -35% de penalización de freno" });
            ListTyres.Add(new Tyre() { Value = 3, Image = "tyrehard", Description = "50 vueltas | -50% de penalización de freno" });

            #endregion

            // Because of this subscription, each appearance of the page reloads the phantoms and
            // cars through ExecuteLoadItemsCommand.
            context.Appearing += Context_Appearing;
            context.Disappearing += Context_Disappearing;
        }

        public void Init()
        {
            ListTyres = new ObservableCollection<Tyre>();
            ListPhantoms = new ObservableCollection<PhantomDB>();
            ListTyres.CollectionChanged += ListCars_CollectionChanged;
            ListPhantoms.CollectionChanged += ListPhantoms_CollectionChanged;
        }

        /// <summary>
        /// This async void handler relies on ExecuteLoadItemsCommand catching every exception from
        /// LoadData.
        /// </summary>
        private async void Context_Appearing(object sender, EventArgs e)
        {
            await ExecuteLoadItemsCommand();
        }

        private void Context_Disappearing(object sender, EventArgs e)
        {
        }
        #endregion

        #region Commands

        public Command LoadItemsCommand { get; set; }
        public Command LimitChangedCommand { get; set; }
        public Command BrakeChangedCommand { get; set; }
        public Command SizeChangedCommand { get; set; }
        public Command LightsChangedCommand { get; set; }
        public Command TyreS1ChangedCommand { get; set; }
        public Command TyreS2ChangedCommand { get; set; }
        public Command TyreS3ChangedCommand { get; set; }
        public Command TyreS4ChangedCommand { get; set; }
        public Command PhantomChangedCommand { get; set; }
        public Command PhantomIDChangedCommand { get; set; }
        public Command PhantomFocusedCommand { get; set; }

        public Command InfoGasoilSizeCommand { get; set; }
        public Command InfoTyreCommand { get; set; }
        public Command SaveCommand { get; set; }


        protected async Task _LimitChangedCommand(long ID)
        {
            try
            {
                var item = ListData.Where((Car d) => d.ID == ID).FirstOrDefault();
            }
            catch (Exception) { }
        }

        protected async Task _BrakeChangedCommand(long ID)
        {
            try
            {
                var item = ListData.Where((Car d) => d.ID == ID).FirstOrDefault();
            }
            catch (Exception) { }
        }

        protected async Task _SizeChangedCommand(long ID)
        {
            try
            {
                var item = ListData.Where((Car d) => d.ID == ID).FirstOrDefault();
            }
            catch (Exception) { }
        }

        protected async Task _LightsChangedCommand(long ID)
        {
            try
            {
                var item = ListData.Where((Car d) => d.ID == ID).FirstOrDefault();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Marks that the phantom picker was focused, so the next phantom-ID change is treated as
        /// the user's choice.
        /// </summary>
        protected async Task _PhantomFocusedCommand()
        {
            phantomTapped = true;
        }

        protected async Task _PhantomChangedCommand(long ID)
        {
            try
            {
                var item = ListData.Where((Car d) => d.ID == ID).FirstOrDefault();
                // Index 0 is the placeholder entry (ID -1) that LoadData puts first in
                // ListPhantoms.
                if (item.SelectedPhantomIndex == 0)
                {
                    return;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Example: focus the picker, then choose the first, empty entry; the flag is cleared and
        /// the car's Phantom is set to false. A further change with no new focus is skipped. A
        /// missing car makes item null, and the resulting exception is caught.
        /// </summary>
        protected async Task _PhantomIDChangedCommand(long ID)
        {
            try
            {
                if (phantomTapped)
                {
                    phantomTapped = false;
                    var item = ListData.Where((Car d) => d.ID == ID).FirstOrDefault();
                    if (item.SelectedPhantomIndex == 0)
                    {
                        item.Phantom = false;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Wraps LoadData so that load failures are swallowed here instead of reaching the
        /// Appearing handler.
        /// </summary>
        protected override async Task ExecuteLoadItemsCommand()
        {
            try
            {
                await LoadData();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows the translated explanation text in a dialog pushed through Mopups.
        /// </summary>
        protected async Task _InfoGasoilSizeCommand()
        {
            try
            {
                CustomDialogPage page = new CustomDialogPage("INFO", ResourceManagerHelper.GetTranslation("CarTunningPage_08"));
                await MopupService.Instance.PushAsync(page);
            }
            catch (Exception) { }
        }

        protected async Task _InfoTyreCommand()
        {
            try
            {
                CustomDialogPage page = new CustomDialogPage("INFO", ResourceManagerHelper.GetTranslation("CarTunningPage_09"));
                await MopupService.Instance.PushAsync(page);
            }
            catch (Exception) { }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns true only when the driver assigned to this car exists and has Junior set to
        /// true; the lookup also passes GlobalSettings.isAnalogic as a string.
        /// </summary>
        private async Task<bool> CheckJunior(long ID)
        {
            CarController ctrl = new CarController();
            DriverDB driver = await ctrl.GetAssignedSyncList(ID, GlobalSettings.isAnalogic.ToString());

            if (driver != null)
                if (driver.Junior == true)
                    return true;

            return false;
        }

        /// <summary>
        /// Validation runs only when at least two cars have Phantom on. Example: three phantom
        /// cars, two of whose selected entries have IsSecurity set, gives fantasmasSecurity 2, so
        /// an error dialog opens and nothing is saved. Six phantom cars with one security entry
        /// gives restantes 5, which is over 4, so that error opens too.
        /// </summary>
        private async Task UpdateCar()
        {
            try
            {
                int count = ListData.Where((Car d) => d.Phantom == true).Count();
                if (count >= 2)
                {
                    int fantasmasSecurity = 0;
                    foreach (var currentCar in ListData)
                    {
                        // SelectedPhantomIndex is -1 when LoadData found no matching phantom, so
                        // it is checked before indexing ListPhantoms.
                        if (currentCar.Phantom && currentCar.SelectedPhantomIndex != -1 && ListPhantoms[currentCar.SelectedPhantomIndex].IsSecurity)
                            fantasmasSecurity++;
                    }

                    if (fantasmasSecurity > 1)
                    {
                        CustomDialogPage pageDialog = new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"), ResourceManagerHelper.GetTranslation("CarTunningPage_14"), false);
                        await MopupService.Instance.PushAsync(pageDialog);

                        return;
                    }
                    else
                    {
                        int restantes = (ListData.Where((Car d) => d.Phantom == true).Count()) - fantasmasSecurity;
                        if (restantes > 4)
                        {
                            CustomDialogPage pageDialog = new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"), ResourceManagerHelper.GetTranslation("CarTunningPage_12"), false);
                            await MopupService.Instance.PushAsync(pageDialog);

                            return;
                        }
                    }
                }

                // Each car's stored record is fetched fresh and only the editable fields are
                // copied over, so the record's other fields keep their stored values.
                foreach (var currentCar in ListData)
                {
                    CarController ctrl = new CarController();
                    CarDB car = await ctrl.Get(currentCar.ID);

                    car.SpeedLimit = currentCar.SpeedLimit;
                    car.Brake = currentCar.Brake;
                    car.FuelTank = currentCar.FuelTank;
                    car.Light = currentCar.Light;
                    car.TyreS1 = currentCar.TyreS1;
                    car.TyreS2 = currentCar.TyreS2;
                    car.TyreS3 = currentCar.TyreS3;
                    car.TyreS4 = currentCar.TyreS4;
                    // The stored Phantom flag is true only when the car's Phantom is on and its
                    // selection is not the placeholder at index 0.
                    if (currentCar.SelectedPhantomIndex != 0 && currentCar.Phantom)
                    {
                        car.Phantom = true;
                    }
                    else
                    {
                        car.Phantom = false;
                    }
                    // PhantomID falls back to 0 and is then taken from the selected entry.
                    // Example: index 0 stores the placeholder's ID of -1, and index -1 leaves it
                    // at 0.
                    car.PhantomID = 0;
                    if (ListPhantoms != null)
                    {
                        if (ListPhantoms.Count() > 0 && currentCar.SelectedPhantomIndex != -1)
                        {
                            car.PhantomID = ListPhantoms[currentCar.SelectedPhantomIndex].ID;
                        }
                    }

                    await ctrl.Update(car);
                    // One "CHANGE_TUNNING" message carrying the updated record is sent per car,
                    // right after that car is saved.
                    MessagingCenter.Send<CarDB>(car, "CHANGE_TUNNING");
                }
                // The confirmation appears only after every car is updated. An exception partway
                // through ends the loop with the earlier cars already saved and no dialog shown.
                CustomDialogPage pageDialogSave = new CustomDialogPage("INFO", ResourceManagerHelper.GetTranslation("General_ApplyChanges"), false);
                await MopupService.Instance.PushAsync(pageDialogSave);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The IsBusy guard makes an overlapping call, such as an Appearing during a running load,
        /// return at once; finally clears it even when loading fails.
        /// </summary>
        public async Task LoadData()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                if(PurchaseService.online == true)
                {
                    HasPremium = true;
                }

                // Rebuilding from empty puts the placeholder at index 0, so car indices found
                // below line up with the list the picker shows.
                ListPhantoms.Clear();
                List<PhantomDB> phantoms = new List<PhantomDB>();

                PhantomController pController = new PhantomController();
                // connectedID is a nullable; if no track is connected, no ghosts are fetched and
                // only the placeholder is listed.
                if (BluetoothManager.connectedID.HasValue)
                    phantoms = await pController.GetList(BluetoothManager.connectedID.Value.ToString());
                ListPhantoms.Add(new PhantomDB() { ID = -1, Nombre = "", circuitGUID = BluetoothManager.connectedID?.ToString() });
                // Phantoms with a null Nombre are skipped, so positions in ListPhantoms can differ
                // from positions in the fetched list.
                foreach (var phantom in phantoms)
                {
                    if (phantom.Nombre != null)
                    {
                        ListPhantoms.Add(phantom);
                    }
                }

                // Data goes back to true (empty) until GetSyncList returns at least one car.
                ListData.Clear();
                Data = true;

                List<Car> cars = new List<Car>();

                CarController ctrl = new CarController();
                cars = await ctrl.GetSyncList();
                if (cars.Count() > 0)
                {
                    Data = false;

                    foreach (var car in cars)
                    {
                        // Cars with no stored image get the default car image, decoded from base64
                        // like the stored ones.
                        if (string.IsNullOrEmpty(car.Image))
                        {
                            car.ImageSource = FileProvider.ImageFromBase64(GlobalSettings.IMAGE_CAR_DEFAULT_BIN);
                        }
                        else
                        {
                            car.ImageSource = FileProvider.ImageFromBase64(car.Image);
                        }

                        if (ListPhantoms.Count() > 0)
                        {
                            // FindIndex gives the position of the entry whose ID equals the car's
                            // PhantomID, or -1 when none matches. Example: PhantomID -1 maps to
                            // the placeholder at 0.
                            int index = ListPhantoms.ToList().FindIndex(d => d.ID == car.PhantomID);
                            car.SelectedPhantomIndex = index;
                        }
                        ListData.Add(car);
                    }
                }

                // Data still true here means GetSyncList returned no cars; the lookup runs on the
                // main thread because it touches the page.
                if ((bool)Data)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        Context.FindByName<Label>("lblEmpty");
                    });
                }
            }
            catch (Exception) { }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns false and opens an error dialog when no track is connected. PushAsync is not
        /// awaited, so the method returns before the dialog is shown.
        /// </summary>
        private bool ConnectedControl()
        {
            if (!BluetoothManager.connected)
            {
                MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"), ResourceManagerHelper.GetTranslation("General_ConnectTrackError")));
                return false;
            }

            return true;
        }

        #endregion
    }
}
