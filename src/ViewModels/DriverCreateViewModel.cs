/*
 * Form view model for creating or editing a driver. The constructor wraps either a new DriverDB or
 * the given one and adds a save button bound to CreateCommand. Saving checks length and uniqueness
 * against every stored driver, uppercases the text fields, then inserts or updates and returns to
 * the previous page. ColorSelectedCommand fills Color from a colour-picker popup and tints
 * btnColor.
 */
using System.Collections.ObjectModel;
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using Microsoft.Maui.Graphics.Converters;
using Mopups.Services;
using Syncfusion.Licensing;
using Syncfusion.Maui.TabView;
namespace Evvilio.ViewModels
{
    public class DriverCreateViewModel : BaseViewModel<DriverDB>
    {
        private readonly ContentPage Context;
        public Command LoadItemsCommand { get; set; }
        public Command CreateCommand { get; set; }
        public Command CancelarCommand { get; set; }
        public Command ColorSelectedCommand { get; set; }
        /// <summary>
        /// Set when an existing driver is passed in; it decides between Update and Insert when
        /// saving.
        /// </summary>
        private bool update = false;

        public DriverCreateViewModel(ContentPage context, DriverDB driver)
        {
            Context = context;
            if (driver == null)
            {
                // A new driver starts with zero victories; its other fields keep their defaults.
                Data = new DriverDB
                {
                    VictoryCount = 0
                };
            }
            else
            {
                Data = driver;
                update = true;
            }

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            CreateCommand = new Command(async () => await _CreateCommand());
            ColorSelectedCommand = new Command(async () => await _ColorSelectedCommand());
            CancelarCommand = new Command(async () => await _CancelarCommand());

            CustomNavigationBar navbar = (CustomNavigationBar)this.Context.FindByName("CustomNavigation");
            ObservableCollection<NavigationBarCommand> toolbar = new ObservableCollection<NavigationBarCommand>() {
                new NavigationBarCommand() { Icon = "navsave", Text = ResourceManagerHelper.GetTranslation("DriverCreatePage_0"), Command = CreateCommand }
            };

            navbar.Initialize(true, ResourceManagerHelper.GetTranslation("DriversCreatePage_Title"), toolbar, Color.FromHex("#C13635"));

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

        /// <summary>
        /// The checks run in order, and the first failure shows its message and returns, so each
        /// tap shows at most one error.
        /// </summary>
        private async Task _CreateCommand()
        {

            // Any exception, including one from the controller, is shown with its message in an
            // error popup. By then the text fields of Data may already be uppercased.
            try
            {
                //Comprobaciones
                List<DriverDB> drivers = await new DriverController().GetList();

                // A null Nombre counts as empty, so names under five characters fail: ANA (3) is
                // rejected and CARLOS (6) passes.
                if (((Data as DriverDB).Nombre ?? "").Length < 5)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_0"), false, true));
                    return;
                }

                // Alias must be exactly three characters; a null alias gives length 0 and fails.
                if (((Data as DriverDB).Alias ?? "").Length != 3)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_1"), false, true));
                    return;
                }

                // Names are saved uppercase below, so the entered name is uppercased before
                // comparing. Skipping the record with the same ID lets an edited driver keep its
                // own name.
                if (drivers.Where(d => d.Nombre == (Data as DriverDB).Nombre.ToUpper() && d.ID != (Data as DriverDB).ID).Count() > 0)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_2"), false, true));
                    return;
                }

                if (drivers.Where(d => d.Alias == (Data as DriverDB).Alias.ToUpper() && d.ID != (Data as DriverDB).ID).Count() > 0)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_3"), false, true));
                    return;
                }

                // Dorsal is compared as it is, with no case handling.
                if (drivers.Where(d => d.Dorsal == (Data as DriverDB).Dorsal && d.ID != (Data as DriverDB).ID).Count() > 0)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_4"), false, true));
                    return;
                }

                // Color is compared as the exact stored string, so two drivers cannot share the
                // colour text the picker returned.
                if (drivers.Where(d => d.Color == (Data as DriverDB).Color && d.ID != (Data as DriverDB).ID).Count() > 0)
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_5"), false, true));
                    return;
                }
                // AppID is optional; its uniqueness is checked only when one is given.
                if (!string.IsNullOrEmpty((Data as DriverDB).AppID))
                {
                    if (drivers.Where(d => d.AppID == (Data as DriverDB).AppID.ToUpper() && d.ID != (Data as DriverDB).ID).Count() > 0)
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_6"), false, true));
                        return;
                    }
                }

                // Both branches normalise the same way. Name, alias and any AppID are uppercased,
                // and a non-junior driver has JuniorBox and JuniorPenalty cleared, so no junior
                // option is stored. Only the final controller call differs.
                if (!update)
                {
                    (Data as DriverDB).Nombre = (Data as DriverDB).Nombre.ToUpper();
                    (Data as DriverDB).Alias = (Data as DriverDB).Alias.ToUpper();
                    if (!string.IsNullOrEmpty((Data as DriverDB).AppID))
                    {
                        (Data as DriverDB).AppID = (Data as DriverDB).AppID.ToUpper();
                    }

                    if (!(Data as DriverDB).Junior)
                    {
                        (Data as DriverDB).JuniorBox = false;
                        (Data as DriverDB).JuniorPenalty = false;
                    }

                    await new DriverController().Insert((Data as DriverDB));


                }
                else
                {
                    (Data as DriverDB).Nombre = (Data as DriverDB).Nombre.ToUpper();
                    (Data as DriverDB).Alias = (Data as DriverDB).Alias.ToUpper();
                    if (!string.IsNullOrEmpty((Data as DriverDB).AppID))
                    {
                        (Data as DriverDB).AppID = (Data as DriverDB).AppID.ToUpper();
                    }
                    if (!(Data as DriverDB).Junior)
                    {
                        (Data as DriverDB).JuniorBox = false;
                        (Data as DriverDB).JuniorPenalty = false;
                    }

                    await new DriverController().Update((Data as DriverDB));
                }

                // The message is sent after both create and update, with a fresh empty DriverDB as
                // the sender, so subscribers learn only that the drivers changed. PopAsync then
                // returns to the previous page.
                MessagingCenter.Send(new DriverDB(), "USER_CREATED");
                await Context.Navigation.PopAsync();

            }
            catch (Exception exc)
            {

                //Error...
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), exc.Message, false, true));
            }
        }

        /// <summary>
        /// Pushes the colour picker and waits on its PopupClosedTask. A null result means no choice
        /// was made and leaves Color and the button unchanged.
        /// </summary>
        private async Task _ColorSelectedCommand()
        {
            var popup = new SelectColorControlPage();
            await MopupService.Instance.PushAsync(popup);

            // Espera el resultado del popup
            var result = await popup.PopupClosedTask;

            if (result != null)
            {
                // Convertir el string hexadecimal en color
                (Data as DriverDB).Color = result;

                Button btnColor = (Button)Context.FindByName("btnColor");
                ColorTypeConverter converter = new ColorTypeConverter();
                // The returned text, such as #C13635, is parsed into a Color for the background of
                // btnColor, which must exist on the page.
                var obj = converter.ConvertFromInvariantString(result);
                btnColor.BackgroundColor = (Color)obj;
            }

        }

        private async Task _CancelarCommand()
        {
            // Cancel pops the modal stack, while saving pops the regular navigation stack.
            await Context.Navigation.PopModalAsync();
        }

        public async Task LoadData()
        {
            // Reentrant calls return at once; the try body is empty, so this only toggles IsBusy.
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
