/*
 * Lists the stored controllers, each with the car bound to it, and lets the user stop that car,
 * renumber a controller or delete it. ExecuteLoadItemsCommand reads all cars and controllers and
 * keeps the cars in a field. It then rebuilds ListData on the main thread, ordered by controller
 * number. _OffCommand searches that same cars field by controller GUID, so a stop can only reach a
 * car after a load has run. Edit and delete each open a popup and reload when it closes with true.
 */
using System.Collections.ObjectModel;
using Mopups.Services;
using Evvilio.Clases;
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;

namespace Evvilio.ViewModels
{
    /// <summary>A stored controller as MandosPage lists it: its number and the car linked to it.</summary>
    public class Mando
    {
        public long ID { get; set; }
        /// <summary>
        /// A controller is linked to a car when the car's ControllerID equals this GUID.
        /// </summary>
        public string GUID { get; set; }
        public int Number { get; set; }
        public string CarName { get; set; }
        public ImageSource CarImageSource { get; set; }
    }

    public class MandosViewModel : MasterViewModel
    {
        private ObservableCollection<Mando> listdata = new ObservableCollection<Mando>();
        public ObservableCollection<Mando> ListData
        {
            get { return listdata; }
            set { SetProperty(ref listdata, value); }
        }

        private readonly ContentPage Context;
        /// <summary>
        /// Filled by each load; before the first load it is empty and _OffCommand finds no car.
        /// </summary>
        private List<CarDB> cars = new List<CarDB>();

        public Command LoadItemsCommand { get; set; }
        public Command OffCommand { get; set; }
        public Command EditCommand { get; set; }
        public Command DeleteCommand { get; set; }

        public MandosViewModel(ContentPage context)
        {
            Context = context;
            // Data stays false until a load finds no controllers.
            Data = false;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            OffCommand = new Command<long>(async (id) => await _OffCommand(id));
            EditCommand = new Command<long>(async (id) => await _EditCommand(id));
            DeleteCommand = new Command<long>(async (id) => await _DeleteCommand(id));
            // No header buttons, and the bar gets a transparent colour.
            Context.FindByName<CustomNavigationBar>("CustomNavigation").Initialize(true, ResourceManagerHelper.GetTranslation("MandosPage_Title"), new ObservableCollection<NavigationBarCommand>(), Colors.Transparent);
        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                cars = await new CarController().GetList();
                var mandos = await new MandoController().GetList();
                // BeginInvokeOnMainThread queues the rebuild and returns, so finally can clear
                // IsBusy before the list is actually refilled.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ListData.Clear();
                    // Example: controllers numbered 3, 1 and 2 are listed as 1, 2, 3.
                    foreach (var m in mandos.OrderBy(d => d.Number))
                    {
                        // The car linked to the controller, if any.
                        var car = cars.FirstOrDefault(c => c.ControllerID == m.GUID);
                        // A controller with no linked car gets a null CarName and the default car
                        // image from GlobalSettings.
                        ListData.Add(new Mando
                        {
                            ID = m.ID,
                            GUID = m.GUID,
                            Number = m.Number,
                            CarName = car?.Nombre,
                            CarImageSource = FileProvider.ImageFromBase64(string.IsNullOrEmpty(car?.Image) ? GlobalSettings.IMAGE_CAR_DEFAULT_BIN : car.Image)
                        });
                    }
                    // Data is true only when no controllers are stored.
                    Data = ListData.Count == 0;
                });
            }
            catch (Exception ex)
            {
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>Stops the car driven with this controller.</summary>
        async Task _OffCommand(long ID)
        {
            // First throws when no listed controller has this ID.
            var mando = ListData.First(d => d.ID == ID);
            // Only a linked car with a SyncID can be addressed; with no such car, or no Bluetooth
            // connection, nothing is sent.
            var car = cars.FirstOrDefault(c => c.ControllerID == mando.GUID && !string.IsNullOrEmpty(c.SyncID));
            if (car != null && BluetoothManager.connected)
                await BluetoothManager.Write(car.SyncID, "STOP", "");
        }

        async Task _EditCommand(long ID)
        {
            var mando = ListData.First(d => d.ID == ID);
            // The popup opens in edit mode with the current number filled in, and it saves under
            // the same GUID.
            var popup = new NewMandoControlPage(mando.GUID, true, mando.Number);
            await MopupService.Instance.PushAsync(popup);
            if (await popup.PopupClosedTask)
                await ExecuteLoadItemsCommand();
        }

        async Task _DeleteCommand(long ID)
        {
            var popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Borrar"), ResourceManagerHelper.GetTranslation("General_DeleteAsk"), true);
            await MopupService.Instance.PushAsync(popup);
            if (await popup.PopupClosedTask)
            {
                // Only the ID is set on the MandoDB handed to Delete.
                await new MandoController().Delete(new MandoDB { ID = ID });
                await ExecuteLoadItemsCommand();
            }
        }
    }
}
