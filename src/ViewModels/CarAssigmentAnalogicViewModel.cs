/*
 * Lets the user pick a driver and a car for each of the two analog lanes, and saves each pick as
 * soon as it is made. Loading fills the driver and car pickers, each headed by a blank entry. It
 * then builds one lane item per lane, whose picker indexes point at that lane's stored choice. A
 * pick made after a picker gets focus turns the lane's indexes back into driver and car IDs, then
 * updates or inserts that lane's row.
 */
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Views.NavigationBar;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// Analog track: a driver and a car per lane. Each lane's choice is stored as the assignment
    /// row whose ID is the lane number.
    /// </summary>
    public class CarAssigmentAnalogicViewModel : BaseViewModel<AnalogicLane>
    {
        /// <summary>
        /// Lane numbers run from 1 to Lanes and double as the IDs of the stored rows.
        /// </summary>
        const int Lanes = 2;
        public ObservableCollection<DriverDB> DriverList { get; } = new ObservableCollection<DriverDB>();
        public ObservableCollection<CarDB> CarList { get; } = new ObservableCollection<CarDB>();
        public Command LoadItemsCommand { get; set; }
        public Command SelectedDriverCommand { get; set; }
        public Command SelectedCarCommand { get; set; }
        public Command DriverFocusedCommand { get; set; }
        public Command CarFocusedCommand { get; set; }
        private readonly ContentPage Context;
        /// <summary>
        /// Set when a picker gets focus and cleared by the next selection, so one store follows
        /// each focus.
        /// </summary>
        private bool tapped;

        public CarAssigmentAnalogicViewModel(ContentPage context)
        {
            Context = context;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            SelectedDriverCommand = new Command<long>(async (lane) => await _SelectedCommand(lane));
            SelectedCarCommand = new Command<long>(async (lane) => await _SelectedCommand(lane));
            DriverFocusedCommand = new Command(() => tapped = true);
            CarFocusedCommand = new Command(() => tapped = true);
            Context.FindByName<CustomNavigationBar>("CustomNavigation").Initialize(true, ResourceManagerHelper.GetTranslation("CarAssigment_01"), new ObservableCollection<NavigationBarCommand>(), Colors.Transparent);
        }

        async Task _SelectedCommand(long lane)
        {
            // Only a choice made after a picker got focus is stored, not the values the bindings set
            // while loading.
            if (!tapped)
                return;
            tapped = false;
            // First throws InvalidOperationException when no lane item with this ID has been
            // loaded.
            var item = ListData.First(l => l.ID == lane);
            // Index 0 is the blank entry and stores 0; e.g. DriverAssignedIndex 2 stores
            // DriverList[2].ID.
            var row = new CarAssignedDB
            {
                ID = lane,
                DriverID = item.DriverAssignedIndex > 0 ? DriverList[item.DriverAssignedIndex].ID : 0,
                CarID = item.CarAssignedIndex > 0 ? CarList[item.CarAssignedIndex].ID : 0
            };
            var controller = new CarController();
            // An existing row for this lane is updated, otherwise one is inserted, so the lane's
            // row is reused rather than duplicated.
            if ((await controller.GetAssignedSyncList()).Any(a => a.ID == lane))
                await controller.UpdateAssigment(row);
            else
                await controller.InsertAssigment(row);
        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // Everything is cleared first, so a reload does not append duplicates.
                ListData.Clear();
                DriverList.Clear();
                CarList.Clear();
                // Index 0 of each list is a blank entry, so picker index 0 means "none".
                DriverList.Add(new DriverDB { ID = -1, Nombre = "" });
                foreach (var d in await new DriverController().GetList())
                    DriverList.Add(d);
                CarList.Add(new CarDB { ID = -1, Nombre = "" });
                foreach (var c in await new CarController().GetList())
                    CarList.Add(c);
                var assigned = await new CarController().GetAssignedSyncList();
                // A lane without a stored row still gets an item, with both pickers on the blank
                // entry.
                for (int lane = 1; lane <= Lanes; lane++)
                {
                    var row = assigned.Find(a => a.ID == lane);
                    ListData.Add(new AnalogicLane
                    {
                        ID = lane,
                        LaneText = lane.ToString(),
                        DriverAssignedIndex = row == null ? 0 : Math.Max(0, DriverList.ToList().FindIndex(d => d.ID == row.DriverID)),
                        CarAssignedIndex = row == null ? 0 : Math.Max(0, CarList.ToList().FindIndex(c => c.ID == row.CarID))
                    });
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Reset in finally so that a failed load does not leave IsBusy set, which would
                // make every later load return early.
                IsBusy = false;
            }
        }
    }

    public class AnalogicLane
    {
        public long ID { get; set; }
        public string LaneText { get; set; }
        public int DriverAssignedIndex { get; set; }
        public int CarAssignedIndex { get; set; }
    }
}
