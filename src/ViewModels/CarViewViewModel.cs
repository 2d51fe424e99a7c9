/*
 * View model for a page that shows one stored car. It keeps the CarDB as Data and sets the
 * navigation bar title with an empty toolbar. It fills the CarImage element once, in the
 * constructor. LoadData only toggles IsBusy.
 */
using System.Collections.ObjectModel;
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using Mopups.Services;
using Syncfusion.Licensing;
using Syncfusion.Maui.ImageEditor;
using Syncfusion.Maui.TabView;
namespace Evvilio.ViewModels
{
    public class CarViewViewModel : MasterViewModel
    {
        private readonly ContentPage Context;
        private ImageSource Image;
        public Command LoadItemsCommand { get; set; }

        private bool firstTimeSound = true;

        public CarViewViewModel(ContentPage context,  CarDB car)
        {
            this.Context = context;
            this.Data = car;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            CustomNavigationBar navbar = (CustomNavigationBar)this.Context.FindByName("CustomNavigation");
            ObservableCollection<NavigationBarCommand> toolbar = new ObservableCollection<NavigationBarCommand>() { };

            navbar.Initialize(true, ResourceManagerHelper.GetTranslation("CarView_0"), toolbar, Color.FromHex("#C13635"));

            // CarImage and CustomNavigation must exist on the page; a missing name makes the cast
            // yield null, and the next member access throws.
            var carImage = (Image)context.FindByName("CarImage");

            // A null or empty Image shows the bundled nopicture resource; otherwise FileProvider
            // decodes the stored base64 text.
            if (string.IsNullOrEmpty(car.Image))
            {
                carImage.Source = "nopicture";
            }
            else
            {
                carImage.Source = FileProvider.ImageFromBase64(car.Image);
            }

        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            try
            {
                //Loading...
                await LoadData();

            }
            catch (Exception)
            {
                //Error...
            }
        }


        public async Task LoadData()
        {
            // Reentrant calls return at once while IsBusy is set.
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
