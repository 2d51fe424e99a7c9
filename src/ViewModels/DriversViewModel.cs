/*
 * Lists the stored drivers and routes the page's add, edit and delete actions. The constructor
 * wires the commands and gives the header bar one add button. It also subscribes to the save
 * message, so the list reloads when a driver is saved. LoadData reads every row through
 * DriverController, copies each into a Driver and attaches its picture. Edit reads the row again
 * by ID before opening DriverEditPage, and delete asks for confirmation in a popup before it
 * removes the row and reloads.
 */
using Mopups.Services;
using Newtonsoft.Json;
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using SQLite;
using System.Collections.ObjectModel;

namespace Evvilio.ViewModels
{
    public class DriversViewModel : BaseViewModel<Driver>
    {
        private readonly ContentPage Context;
        public Command LoadItemsCommand { get; set; }
        public Command NewDriverCommand { get; set; }
        public Command TapStackCommand { get; set; }
        public Command EditCommand { get; set; }
        public Command DeleteCommand { get; set; }

        public DriversViewModel(ContentPage context)
        {
            Context = context;
            // Data starts true, so the empty-list frame shows until a load finds at least one
            // driver.
            Data = true;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            NewDriverCommand = new Command(async () => await _NewDriverCommand());
            // A tap on a row and the edit button take the same path, both keyed by the row's ID.
            TapStackCommand = new Command<long>(async (ID) => await _EditCommand(ID));
            EditCommand = new Command<long>(async (ID) => await _EditCommand(ID));
            DeleteCommand = new Command<long>(async (ID) => await _DeleteCommand(ID));

            ObservableCollection<NavigationBarCommand> barCommands = new ObservableCollection<NavigationBarCommand>()
            {
                new NavigationBarCommand() { Icon = "navadd", Text = "Nuevo", Command = NewDriverCommand }
            };
            // The page's XAML must hold a CustomNavigationBar with the name "CustomNavigation" for
            // this call to reach it.
            Context.FindByName<CustomNavigationBar>("CustomNavigation").Initialize(true, ResourceManagerHelper.GetTranslation("DriversPage_Title"), barCommands, Color.FromHex("#C13635"));

            // The driver pages announce every save with "USER_CREATED"; the list is read again then.
            MessagingCenter.Subscribe<DriverDB>(this, "USER_CREATED", async (d) => await ExecuteLoadItemsCommand());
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

        async Task _NewDriverCommand()
        {
            // The edit page in create mode holds the premium limit on drivers.
            await Context.Navigation.PushAsync(new DriverEditPage(null));
        }

        async Task _EditCommand(long ID)
        {
            DriverDB driver = await new DriverController().Get(ID);
            // When no stored row has this ID, nothing is opened.
            if (driver != null)
                await Context.Navigation.PushAsync(new DriverEditPage(driver));
        }

        async Task _DeleteCommand(long ID)
        {
            var popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Borrar"), ResourceManagerHelper.GetTranslation("General_DeleteAsk"), true);
            await MopupService.Instance.PushAsync(popup);

            // The popup's task completes with the dialog's answer, and only true deletes and
            // reloads.
            if (await popup.PopupClosedTask)
            {
                // Only the ID is set on the DriverDB handed to Delete.
                await new DriverController().Delete(new DriverDB() { ID = ID });
                await ExecuteLoadItemsCommand();
            }
        }

        public async Task LoadData()
        {
            // A load that is already running makes this call return at once, so a second trigger
            // (such as the save message arriving mid-load) is dropped, not queued.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                ListData.Clear();
                foreach (var stored in await new DriverController().GetList())
                {
                    // Serialising and deserialising copies every DriverDB property into a new
                    // Driver, the subclass that adds ImageSource.
                    var driver = JsonConvert.DeserializeObject<Driver>(JsonConvert.SerializeObject(stored));
                    // An empty Image falls back to the bundled nopicture.png; otherwise the Base64
                    // string is turned into an image.
                    driver.ImageSource = string.IsNullOrEmpty(driver.Image) ? "nopicture.png" : FileProvider.ImageFromBase64(driver.Image);
                    ListData.Add(driver);
                }
                // Data is true only while there are no drivers (the empty-list frame shows).
                Data = ListData.Count == 0;
            }
            finally
            {
                // Cleared in finally, so a failed read does not block later loads.
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// A stored driver as the drivers list shows it: the DriverDB fields plus the picture.
    /// </summary>
    public class Driver : DriverDB
    {
        /// <summary>
        /// SQLite's Ignore attribute keeps this property out of the table mapping.
        /// </summary>
        [Ignore] public ImageSource ImageSource { get; set; }
    }
}
