/*
 * View model for a popup that shows a CarsInfo. The constructor sets the page's navigation bar
 * title. Close completes PopupClosedTask and pops the popup, and the link command opens the car's
 * Url in the browser. LoadData only toggles IsBusy around an empty body.
 */
using System.Collections.ObjectModel;
using Evvilio.Helper;
using Evvilio.Models;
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
    public class CarInfoViewModel : BaseViewModel<CarsInfo>
    {
        private readonly ContentPage Context;
        public Command LoadItemsCommand { get; set; }
        public Command CloseCommand { get; set; }
        public Command OpenLinkCommand { get; set; }

        private string GUID;
        private CarsInfo CarInfo;
        /// <summary>
        /// Callers await this to learn that the popup closed; within this class it completes only
        /// through CloseCommand, and always with true.
        /// </summary>
        public Task<bool> PopupClosedTask
        {
            get { return _taskCompletionSource.Task; }
        }

        private TaskCompletionSource<bool> _taskCompletionSource;

        public CarInfoViewModel(ContentPage context, string GUID, CarsInfo carInfo)
        {
            this.Context = context;
            this.Data = true;
            this.GUID = GUID;
            this.CarInfo = carInfo;
            _taskCompletionSource = new TaskCompletionSource<bool>();

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            CloseCommand = new Command(async () => await _CloseCommand());
            OpenLinkCommand = new Command(async () => await _OpenLinkCommand());

            // The page must contain an element named CustomNavigation; otherwise the cast yields
            // null and Initialize throws.
            CustomNavigationBar navbar = (CustomNavigationBar)this.Context.FindByName("CustomNavigation");
            // With an empty toolbar the bar shows a title and no action buttons.
            ObservableCollection<NavigationBarCommand> toolbar = new ObservableCollection<NavigationBarCommand>() { };

            navbar.Initialize(true, ResourceManagerHelper.GetTranslation("CarView_0"), toolbar, Color.FromHex("#C13635"));


        }

        private void CountVueltas_ValueChanged(object sender, ValueChangedEventArgs e)
        {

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

        protected async Task _OpenLinkCommand()
        {
            try
            {
                // Any exception from opening the browser is caught and ignored, so the user sees
                // nothing when it fails.
                await Browser.Default.OpenAsync(CarInfo.Url, BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception exc)
            {
                //Error...
            }
        }

        protected async Task _CloseCommand()
        {
            // TrySetResult ignores a second call, so a repeated tap on close does not throw
            // before reaching PopAsync.
            if (_taskCompletionSource != null)
            {
                _taskCompletionSource.TrySetResult(true); // Marca el popup como cerrado
            }

            // PopAsync is not awaited, so the command finishes before the popup is removed.
            MopupService.Instance.PopAsync();
        }

        public async Task LoadData()
        {
            // A call made while another is running returns at once instead of waiting for it.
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
