/*
 * Loads cars, drivers and their car-to-driver assignments, and lets the user assign one driver per
 * car from a list whose position 0 is an empty placeholder. LoadData fills ListData and DriverList
 * and turns each stored assignment into a list position on the car. A selection change is handled
 * only after the driver picker has been focused. It then saves the change as an insert, update or
 * delete through CarController, and other views are notified through MessagingCenter. AssignedList
 * holds the assignments, kept in step with the database by the selection handler.
 */
using Mopups.Services;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Evvilio.ViewModels
{
    public class CarAssigmentViewModel : BaseViewModel<Car>
    {
        /// <summary>
        /// Positions in this list are what each car's AssignedIndex refers to, so the order built
        /// in LoadData must be kept.
        /// </summary>
        private ObservableCollection<DriverDB> driverList;
        public ObservableCollection<DriverDB> DriverList
        {
            get { return driverList; }
            set { SetProperty(ref driverList, value); }

        }
        /// <summary>
        /// Must run before LoadData, which clears and refills DriverList. The handler re-raises
        /// DriverList's change notification on every add or clear, so bindings refresh.
        /// </summary>
        public void Initiate()
        {

            DriverList = new ObservableCollection<DriverDB>();
            DriverList.CollectionChanged += DriverList_CollectionChanged;
        }
        private void DriverList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(DriverList));
        }
        public Command LoadItemsCommand { get; set; }
        public Command SelectedDriverCommand { get; set; }
        public Command DriverFocusedCommand { get; set; }
        private readonly ContentPage Context;
        private List<CarAssignedDB> AssignedList;
        /// <summary>
        /// Set by DriverFocusedCommand and cleared on the next selection, so index changes made by
        /// loading data are not treated as user edits.
        /// </summary>
        private bool driverTapped;
        public CarAssigmentViewModel(ContentPage context)
        {
            Context = context;
            Data = true;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            SelectedDriverCommand = new Command<long>(async (param) => await _SelectedDriverCommand(param));
            DriverFocusedCommand = new Command(async () => await _DriverFocusedCommand());
            // Sets up the page's navigation bar with the translated title, no commands and a
            // transparent background.
            Context.FindByName<CustomNavigationBar>("CustomNavigation").Initialize(true, ResourceManagerHelper.GetTranslation("CarAssigment_01"), new ObservableCollection<NavigationBarCommand>(), Colors.Transparent);
            Initiate();



        }
        protected async Task _DriverFocusedCommand()
        {
            driverTapped = true;
        }
        /// <summary>
        /// Compares the car's new AssignedIndex with OldAssignedIndex and saves only a real change.
        /// It runs only once per focus of the driver picker.
        /// </summary>
        async Task _SelectedDriverCommand(long ID)
        {
            if (driverTapped)
            {
                driverTapped = false;
                // First throws if no car in ListData has this ID.
                var CarSel = ListData.Where(d => d.ID == ID).First();
                if (CarSel.AssignedIndex != CarSel.OldAssignedIndex)
                {
                    // Index 0 is the empty placeholder, so several cars may hold it. For example,
                    // if car 7 already has index 2 and the user picks index 2 for car 9, the
                    // dialog is shown and car 9 goes back to its old index.
                    var AssignedCars = ListData.Where(d => d.ID != ID && d.AssignedIndex == CarSel.AssignedIndex && CarSel.AssignedIndex != 0);
                    bool err = false;
                    if (AssignedCars.Count() > 0)
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("CarAssigment_05"), false, true));
                        CarSel.AssignedIndex = CarSel.OldAssignedIndex;
                        err = true;
                    }
                    if (!err)
                    {
                        // Records the accepted index, so selecting the same driver again is not
                        // saved twice.
                        CarSel.OldAssignedIndex = CarSel.AssignedIndex;
                        if (CarSel.AssignedIndex != 0)
                        {
                            var assignación = AssignedList.Find(d => d.CarID == ID);
                            if (assignación != null)
                            {
                                // AssignedIndex is a position in DriverList, so the driver's ID is
                                // read from that position.
                                var selectdDriver = DriverList[CarSel.AssignedIndex];
                                assignación.DriverID = selectdDriver.ID;
                                await new CarController().UpdateAssigment(assignación);
                            }
                            else
                            {
                                var NewDriver = DriverList[CarSel.AssignedIndex];
                                assignación = new CarAssignedDB();
                                assignación.CarID = CarSel.ID;
                                assignación.DriverID = NewDriver.ID;
                                // Added to the in-memory list so that a later change for this car
                                // takes the update path.
                                AssignedList.Add(assignación);
                                await new CarController().InsertAssigment(assignación);
                            }
                        }
                        else
                        {
                            // Index 0 means no driver, so any stored assignment for this car is
                            // deleted from the database and from AssignedList.
                            var assignación = AssignedList.Find(d => d.CarID == ID);
                            if (assignación != null)
                            {
                                await new CarController().DeleteAssigment(assignación);
                                AssignedList.Remove(assignación);
                            }
                        }
                        // Sent after every accepted change, carrying only the car's ID.
                        MessagingCenter.Send(new CarDB() { ID = CarSel.ID }, "REMOVE_RACINGCAR");
                    }
                }
                // Sent for every handled selection, even when the index did not change or the
                // change was rejected.
                MessagingCenter.Send<object>(this, "HideOsNavigationBar");
            }
        }
        protected override async Task ExecuteLoadItemsCommand()
        {
            try
            {
                await LoadData();
            }
            catch (Exception)
            {
            }
        }
        public async Task LoadData()
        {

            // IsBusy stops overlapping loads. The finally block resets it even when loading
            // throws.
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                ListData.Clear();
                Data = true;
                List<Car> carList = new List<Car>();
                carList = await new CarController().GetSyncList();
                AssignedList = await new CarController().GetAssignedSyncList();
                var Drivers = await new DriverController().GetList();
                // Placeholder at index 0 with ID -1, which the selection handler treats as "no
                // driver".
                var firtsDriver = new DriverDB() { ID = -1, Nombre = "" };
                DriverList.Clear();
                DriverList.Add(firtsDriver);
                foreach (var d in Drivers)
                {
                    DriverList.Add(d);
                }
                // Data is true when there are no cars, which marks the list as empty.
                if (carList.Count() > 0)
                    Data = false;
                else
                {
                    Data = true;
                }
                foreach (Car car in carList)
                {
                    var assigned = AssignedList.Find(d => d.CarID == car.ID);
                    if (assigned != null)
                    {
                        // Converts the stored driver ID to a picker position. If the driver is not
                        // in DriverList, FindIndex returns -1.
                        int index = DriverList.ToList().FindIndex(0, d => d.ID == assigned.DriverID);
                        car.OldAssignedIndex = index;
                        car.AssignedIndex = index;
                    }
                    // Cars without an image get the default image from Constants.EmptyImage.
                    if (string.IsNullOrEmpty(car.Image))
                        car.ImageSource = FileProvider.ImageFromBase64(Constants.EmptyImage);
                    else
                        car.ImageSource = FileProvider.ImageFromBase64(car.Image);
                    ListData.Add(car);
                }

                if ((bool)Data)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        var ctrl = Context.FindByName<Label>("lblEmpty");
                    });
                }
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
        /// Shows a translated error dialog and returns false when BluetoothManager reports no
        /// connection. The dialog is not awaited.
        /// </summary>
        private bool ConnectedControl()
        {
            if (!BluetoothManager.connected)
            {
                MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"),
                    ResourceManagerHelper.GetTranslation("General_ConnectTrackError")));
                return false;
            }
            return true;
        }
    }
}
