/*
 * Shows the stored cars in a list or a grid, filtered by a popup's criteria, and manages each
 * car's link to the track unit. LoadData reads the cars and controllers and copies each car row
 * into a display Car with its picture, link state and controller color. It also flags linked cars
 * that are missing from the unit's pairing dump. Commands open the detail, view, filter, link and
 * delete pages or popups, and the list reloads after each change and whenever the page appears.
 */
using System.Collections.ObjectModel;
using Mopups.Services;
using Newtonsoft.Json;
using Evvilio.Clases;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// The garage: the stored cars as a list or a grid (Mode), narrowed by the filter, with their
    /// link to the track's control unit.
    /// </summary>
    public class CarsViewModel : BaseViewModel<Car>
    {
        private readonly ContentPage Context;
        /// <summary>
        /// Null until the filter popup first returns a result; while it is null, every car is
        /// shown.
        /// </summary>
        private CarFilter filter;

        public Command LoadItemsCommand { get; set; }
        public Command NewCommand { get; set; }
        public Command FilterCommand { get; set; }
        public Command ListViewCommand { get; set; }
        public Command GridViewCommand { get; set; }
        public Command LinkCommand { get; set; }
        public Command UnLinkCommand { get; set; }
        public Command ViewCarCommand { get; set; }
        public Command EditCarCommand { get; set; }
        public Command DeleteCommand { get; set; }
        public Command InfoObsoletedCommand { get; set; }
        public Command MemoryErrorCommand { get; set; }

        private bool mode;
        /// <summary>False shows the list, true the grid.</summary>
        public bool Mode { get => mode; set => SetProperty(ref mode, value); }

        public bool Analogic => GlobalSettings.isAnalogic;

        public CarsViewModel(ContentPage context)
        {
            Context = context;
            // Data is true when there is nothing to show; it starts true until the first load
            // finds cars.
            Data = true;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            NewCommand = new Command(async () => await Context.Navigation.PushAsync(new CarDetailPage(null)));
            FilterCommand = new Command(async () => await _FilterCommand());
            ListViewCommand = new Command(() => Mode = false);
            GridViewCommand = new Command(() => Mode = true);
            LinkCommand = new Command<long>(async (id) => await _LinkCommand(id));
            UnLinkCommand = new Command<long>(async (id) => await _UnLinkCommand(id));
            // Both pages open with the car read again from storage by its ID, not with the list's
            // display item.
            ViewCarCommand = new Command<long>(async (id) => await Context.Navigation.PushAsync(new CarViewPage(await new CarController().Get(id))));
            EditCarCommand = new Command<long>(async (id) => await Context.Navigation.PushAsync(new CarDetailPage(await new CarController().Get(id))));
            DeleteCommand = new Command<long>(async (id) => await _DeleteCommand(id));
            InfoObsoletedCommand = new Command(async () => await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("CarsPage_Obsoleted"), ResourceManagerHelper.GetTranslation("CarsPage_ObsoletedInfo"))));
            MemoryErrorCommand = new Command(async () => await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("CarsPage_MemoryError"), ResourceManagerHelper.GetTranslation("CarsPage_MemoryErrorInfo"))));

            var commands = new ObservableCollection<NavigationBarCommand>
            {
                new NavigationBarCommand() { Icon = "navadd", Text = ResourceManagerHelper.GetTranslation("CarsPage_New"), Command = NewCommand },
                new NavigationBarCommand() { Icon = "filter", Text = ResourceManagerHelper.GetTranslation("CarsPage_Filter"), Command = FilterCommand }
            };
            Context.FindByName<CustomNavigationBar>("CustomNavigation").Initialize(true, ResourceManagerHelper.GetTranslation("MainPage_Cars"), commands, Colors.Transparent);

            // Back from the detail, the card or the link wizard, the list shows what they stored.
            Context.Appearing += async (s, e) => await ExecuteLoadItemsCommand();
        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            // A failed load is ignored; ListData keeps what it already held, or what was added
            // before the failure.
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
            // A load that is already running makes this call return at once, so Appearing and
            // command reloads do not interleave.
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // Both reads finish before ListData is cleared, so the old list stays visible
                // while storage is read.
                var cars = await new CarController().GetList();
                var mandos = await new MandoController().GetList();
                ListData.Clear();
                foreach (var item in cars.Where(Matches))
                {
                    // A JSON round trip turns the stored CarDB into a Car with the same field
                    // values; the display-only fields are set below.
                    var car = JsonConvert.DeserializeObject<Car>(JsonConvert.SerializeObject(item));
                    // The file name string converts implicitly to an ImageSource; stored Base64
                    // data is decoded instead.
                    car.ImageSource = string.IsNullOrEmpty(car.Image) ? "nopicture.png" : FileProvider.ImageFromBase64(car.Image);
                    car.Linked = !string.IsNullOrEmpty(car.SyncID);
                    // Null when no controller's GUID matches the car's ControllerID.
                    car.controllerColor = mandos.FirstOrDefault(m => m.GUID == car.ControllerID)?.Color;
                    // The unit's memory is known once the pairing dump has been read.
                    car.NotFoundInMemory = car.Linked && !car.ObsoletedLink && BluetoothManager.syncTable.Count > 0
                        && !BluetoothManager.syncTable.Any(s => s.CarID == car.Sync);
                    ListData.Add(car);
                }
                Data = ListData.Count == 0;
                Context.FindByName<Label>("lblEmpty").Text = ResourceManagerHelper.GetTranslation("General_NoCars");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>"-" or nothing in a text field matches any car; an excluded system hides its cars.</summary>
        private bool Matches(CarDB car)
        {
            if (filter == null)
                return true;
            static bool Any(string value) => string.IsNullOrEmpty(value) || value == "-";
            // E.g. Maker "-" with Scale "1/32" keeps every 1/32 car of any maker; a car that is
            // both analog and digital passes only when both system flags are on.
            return (Any(filter.Maker) || filter.Maker == car.Maker)
                && (Any(filter.Scale) || filter.Scale == car.Scale)
                && (Any(filter.Brand) || filter.Brand == car.Brand)
                && (filter.Analogic || !car.Analogic)
                && (filter.Digital || !car.Digital);
        }

        private async Task _FilterCommand()
        {
            var popup = new CarFilterPage(filter, true);
            await MopupService.Instance.PushAsync(popup);
            var result = await popup.PopupClosedTask;
            // Null means the popup closed without a result; the current filter and list are kept.
            if (result != null)
            {
                filter = result;
                await LoadData();
            }
        }

        private async Task _LinkCommand(long id)
        {
            var popup = new LinkControllerPage(Context, await new CarController().Get(id));
            await MopupService.Instance.PushAsync(popup);
            // Reloads whatever the wizard's result, so any link it stored is shown.
            await popup.viewModel.PopupClosedTask;
            await LoadData();
        }

        /// <summary>Frees the car's slot on the unit (unless another car has taken it over) and forgets the link.</summary>
        private async Task _UnLinkCommand(long id)
        {
            var car = await new CarController().Get(id);
            // With no connection to the unit, no erase command is sent, yet the stored link is
            // still cleared below.
            if (!car.ObsoletedLink && BluetoothManager.connected)
            {
                // The slot ID loses its zeros for the command argument, e.g. "03" becomes "3".
                await BluetoothManager.Write(car.SyncID, "ELIM", car.SyncID.Replace("0", ""));
            }
            // Cleared whether or not the unit was reached, so the car shows as unlinked after the
            // reload.
            car.Sync = string.Empty;
            car.SyncID = string.Empty;
            car.ControllerID = string.Empty;
            car.ObsoletedLink = false;
            await new CarController().Update(car);
            await LoadData();
        }

        private async Task _DeleteCommand(long id)
        {
            var popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Borrar"), ResourceManagerHelper.GetTranslation("General_DeleteAsk"), true);
            await MopupService.Instance.PushAsync(popup);
            // Deletes only when the dialog's closed task returns true.
            if (await popup.PopupClosedTask)
            {
                // Only the ID is set on the row passed to Delete.
                await new CarController().Delete(new CarDB() { ID = id });
                await LoadData();
            }
        }
    }
}
