/*
 * Drives the page for creating or editing one driver: it validates the entered fields, saves them
 * through DriverController, and fills the page's photo, colour button, win and podium labels and a
 * results chart. The constructor receives the page and either an existing DriverDB or null, and
 * that choice sets the update flag, which later picks Update or Insert. Commands reach the page's
 * controls by name through Context.FindByName, so the page must declare controls with the names
 * used here. After a save, other parts of the app learn of the change through MessagingCenter
 * messages. The photo can be replaced through a camera page, an image editor or the
 * ImageEditResult callback, and it is stored on the driver as a Base64 string.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Mopups.Services;
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Platform.Services;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Utils;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using System.Collections.ObjectModel;
using Syncfusion.Maui.ImageEditor;
using YeelightAPI;

namespace Evvilio.ViewModels
{
    public partial class DriverEditViewModel : MasterViewModel, IImageParentHelper
    {
        /// <summary>
        /// Page whose named controls this view model reads and writes: CustomNavigation,
        /// DriverImage, pickerSound, btnColor, lblWin and lblPodios.
        /// </summary>
        ContentPage Context;

        // The driver edited here; the base class keeps it in its untyped Data slot.
        public new DriverDB Data { get => (DriverDB)base.Data; set => base.Data = value; }

        ObservableCollection<DriverStatsDB> statsdata = new ObservableCollection<DriverStatsDB>();
        public ObservableCollection<DriverStatsDB> StatsData
        {
            get { return statsdata; }
            set { SetProperty(ref statsdata, value); }

        }

        /// <summary>
        /// Filled by LoadData, which clears it in place rather than replacing it, so bindings keep
        /// watching the same collection.
        /// </summary>
        ObservableCollection<DriverStats> chartpoint = new ObservableCollection<DriverStats>();
        public ObservableCollection<DriverStats> ChartPoint
        {
            get { return chartpoint; }
            set { SetProperty(ref chartpoint, value); }

        }



        bool firstTimeSound = true;

        /// <summary>
        /// True only when the constructor got an existing driver. It makes _CreateCommand call
        /// Update instead of Insert and send MODIFY_DRIVER.
        /// </summary>
        bool update;
        public Command LoadItemsCommand { get; set; }
        public Command CreateCommand { get; set; }
        public Command CancelarCommand { get; set; }
        public Command ColorSelectedCommand { get; set; }
        public Command SelectNewImageCommand { get; set; }
        public Command TakePhotoCommand { get; set; }
        public Command DeletePhotoCommand { get; set; }
        public Command SelectPasoPorMeta { get; set; }
        public Command PlayCommand { get; set; }
        /// <summary>
        /// A null driver starts a new record with VictoryCount 0 and update left false. Any other
        /// driver is edited in place, so changes reach the caller's object even before saving.
        /// </summary>
        public DriverEditViewModel(ContentPage context, DriverDB driver)
        {
            Context = context;
            if (driver == null)
            {
                this.Data = new DriverDB() { VictoryCount = 0, };
            }
            else
            {
                this.Data = driver;
                update = true;
            }
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            CreateCommand = new Command(async () => await _CreateCommand());
            ColorSelectedCommand = new Command(async () => await _ColorSelectedCommand());
            CancelarCommand = new Command(async () => await _CancelarCommand());
            SelectNewImageCommand = new Command(async () => await _SelectNewImageCommand());
            TakePhotoCommand = new Command(async () => await _TakePhotoCommand());
            DeletePhotoCommand = new Command(async () => await _DeletePhotoCommand());
            SelectPasoPorMeta = new Command(async () => await _SelectPasoPorMeta());
            PlayCommand = new Command(async () => await _PlayCommand());


            // The navigation bar's single save button is bound to CreateCommand, so saving always
            // goes through _CreateCommand's validation.
            var bar = Context.FindByName<CustomNavigationBar>("CustomNavigation");
            ObservableCollection<NavigationBarCommand> barCommands = new ObservableCollection<NavigationBarCommand>();
            barCommands.Add(new NavigationBarCommand() { Icon = "navsave", Text = ResourceManagerHelper.GetTranslation("DriverEditPage_1", false), Command = CreateCommand });
            bar.Initialize(true, ResourceManagerHelper.GetTranslation("DriverEditPage_0", false), barCommands, Color.FromHex("#C13635"));


            var image = context.FindByName<Image>("DriverImage");

            // An empty Image string means no photo, which is the same value _DeletePhotoCommand
            // writes.
            if (string.IsNullOrEmpty(Data.Image))
            {
                image.Source = "nopicture.png";
            }
            else
            {
                image.Source = FileProvider.ImageFromBase64(Data.Image);
            }
        }

        /// <summary>
        /// LoadData already catches its own errors, so this wrapper only guards the await itself.
        /// </summary>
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

        /// <summary>
        /// Checks are done in a fixed order, and the first one that fails shows its translated
        /// error dialog and returns before anything is saved. Every uniqueness check skips the
        /// record with this driver's ID, so re-saving an unchanged driver does not clash with
        /// itself. Any exception is shown in a dialog with its message, and the page stays open.
        /// </summary>
        async Task _CreateCommand()
        {
            try
            {
                DriverController cheie = new DriverController();
                var Drivers = await cheie.GetList();

                // The name must have at least 5 characters and the alias exactly 3.
                if ((Data.Nombre ?? "").Length < 5)
                {


                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_0", false), false, true));
                    return;
                }
                if ((Data.Alias ?? "").Length != 3)
                {


                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_1", false), false, true));
                    return;
                }
                // Stored names, aliases and AppIDs are upper-cased on save, so the entered value
                // is upper-cased before comparing. For example, "smith" matches a stored "SMITH"
                // on another driver. Dorsal and Color below are compared as they are.
                if (Drivers.Where(d => d.Nombre == Data.Nombre.ToUpper() && d.ID != Data.ID).Count() > 0)
                {


                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_2", false), false, true));
                    return;
                }
                if (Drivers.Where(d => d.Alias == Data.Alias.ToUpper() && d.ID != Data.ID).Count() > 0)
                {

                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_3", false), false, true));
                    return;
                }
                if (Drivers.Where(d => d.Dorsal == Data.Dorsal && d.ID != Data.ID).Count() > 0)
                {


                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_4", false), false, true));
                    return;
                }
                if (Drivers.Where(d => d.Color == Data.Color && d.ID != Data.ID).Count() > 0)
                {

                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_5", false), false, true));
                    return;
                }

                if(!String.IsNullOrEmpty(Data.AppID))
                { 
                if (Drivers.Where(d => d.AppID == Data.AppID.ToUpper() && d.ID != Data.ID).Count() > 0)
                {

                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("DriverCreateViewModel_6", false), false, true));
                    return;
                }
                // This matches only when the stored copy of this same driver has a different
                // AppID, meaning the AppID was changed. Any car assigned to the driver is then
                // announced with REMOVE_RACINGCAR before the save.
                if (Drivers.Where(d => d.AppID != Data.AppID.ToUpper() && d.ID == Data.ID).Count() > 0)
                {
                    CarController carController = new CarController();
                    var Cars = await carController.GetAssignedSyncList();
                    var assignedCar = Cars.Where(d => d.DriverID == Data.ID); 
                    if(assignedCar.Count() > 0)
                    {
                     MessagingCenter.Send(new CarDB() { ID = assignedCar.First().CarID }, "REMOVE_RACINGCAR");
                    }

                }
                }

                if (!update)
                {
                    // A new driver is refused with the premium dialog when exactly two drivers are
                    // already stored and PurchaseService.online is false.
                    if(Drivers.Count == 2 && !PurchaseService.online)
                    {
                          await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError", false), ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription", false), false, true));
                          return;
                    }
                    Data.Nombre = Data.Nombre.ToUpper();
                    Data.Alias = Data.Alias.ToUpper();
                    if(!String.IsNullOrEmpty(Data.AppID))
                    {
                        Data.AppID = Data.AppID.ToUpper();
                    }
                    // The junior box and penalty options are only kept for junior drivers.
                    // Otherwise both are cleared before storing.
                    if (!Data.Junior)
                    {
                        Data.JuniorBox = false;
                        Data.JuniorPenalty = false;
                    }
                    await cheie.Insert(Data);
                }
                else
                {
                    Data.Nombre = Data.Nombre.ToUpper();
                    Data.Alias = Data.Alias.ToUpper();
                    if (!String.IsNullOrEmpty(Data.AppID))
                    {
                        Data.AppID = Data.AppID.ToUpper();
                    }
                    if (!Data.Junior)
                    {
                        Data.JuniorBox = false;
                        Data.JuniorPenalty = false;
                    }
                    await cheie.Update(Data);
                }
                if (update)
                {
                    MessagingCenter.Send(Data, "MODIFY_DRIVER");
                }
                // USER_CREATED is sent after every successful save, for new and edited drivers
                // alike, carrying an empty DriverDB rather than the saved one. The page is then
                // popped from the navigation stack.
                MessagingCenter.Send(new DriverDB(), "USER_CREATED");
                await Context.Navigation.PopAsync();
            }


            catch (Exception ex)
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ex.Message, false, true));
            }
        }


        /// <summary>
        /// Copies the sound picker's selected index straight into Data.Sound, so the stored value
        /// is the picker position.
        /// </summary>
        async Task _SelectPasoPorMeta()
        {
            try
            {
                Picker picker = Context.FindByName<Picker>("pickerSound");
                Data.Sound = picker.SelectedIndex;

            }
            catch (Exception ex)
            {

            }
        }

        async Task _PlayCommand()
        {
            try
            {
                // A sound index of 0 plays nothing. Any other index is turned into a file by
                // CarSoundUtil.ParseSound.
                if (Data.Sound != 0)
                {
                    AudioService.PlayAudioFile(CarSoundUtil.ParseSound(Data.Sound));

                }
            }
            catch (Exception ex)
            {

            }
        }

        [RelayCommand]
        async Task _SelectNewImageCommand()
        {
            try
            {
                // Passes this view model to the camera page as its image parent, the role this
                // class implements through IImageParentHelper.
                await Context.Navigation.PushAsync(new CameraPage(this));
            }
            catch (Exception ex)
            {


            }
        }



      
        private async Task _TakePhotoCommand()
        {
            try
            {

                // Camera permission is requested only when it is missing. If the user refuses, the
                // command ends without opening anything.
                if (!await HardwarePermissionProvider.CheckPermissionCamera())
                {
                    if (!await HardwarePermissionProvider.SetCameraPermission())
                    {
                        return;
                    }
                }



                if(DeviceInfo.Platform == DevicePlatform.Android) //Custom camera page due to: https://github.com/CommunityToolkit/Maui/issues/1783
                {
                await Context.Navigation.PushAsync(new CameraPage(this));
                }else { 
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    
                    // A null stream means no media was returned, and the command stops there.
                    var stream = await new MediaService().GetMedia();
                      if (stream == null) return; //User canceled

                     byte[] byteArray = new byte[stream.Length];

                    await stream.ReadAsync(byteArray, 0, Convert.ToInt32(stream.Length));

                    // The factory makes a new MemoryStream over the same bytes each time it runs,
                    // so the source can be read more than once. The source is handed to the editor
                    // page together with the original page.
                    Image = ImageSource.FromStream(() => new MemoryStream(byteArray));

                        await Context.Navigation.PushAsync(new ImageEditorPage(Context, Image));

                    return;
                });
            }



            }
            catch (Exception ex)
            {
            }
        }

        private async Task _DeletePhotoCommand()
        {
            try
            {
                Image myImage = (Image)Context.FindByName("DriverImage");
                myImage.Source = "nopicture.png";

                // Clearing Image to an empty string makes the next constructor show nopicture.png.
                // The change is only stored if the driver is saved afterwards.
                Data.Image = string.Empty;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Latest photo source, set by the take-photo flow and by ImageEditResult.
        /// </summary>
        Microsoft.Maui.Controls.ImageSource Image;

        /// <summary>
        /// Receives an edited image stream and works on the main thread, because it changes the
        /// DriverImage control. The same stream backs the shown ImageSource and is read out through
        /// FileProvider.ReadToEnd into the Base64 string kept in Data.Image.
        /// </summary>
        public void ImageEditResult(Stream stream)
        {

            MainThread.BeginInvokeOnMainThread(() =>
            {


                Image myImage = (Image)Context.FindByName("DriverImage");
                Image = Microsoft.Maui.Controls.ImageSource.FromStream(() => stream);
                myImage.Source = Image;

                this.Data.Image = System.Convert.ToBase64String(FileProvider.ReadToEnd(stream));

            });
        }

        /// <summary>
        /// Opens the colour popup and waits for PopupClosedTask. A null result means no colour was
        /// chosen, and nothing changes.
        /// </summary>
        private async Task _ColorSelectedCommand()
        {
            var popup = new SelectColorControlPage();

            //You can await this like a normal page
            await MopupService.Instance.PushAsync(popup);

            //You can await this method if your pop up has a return type.
            string result = await popup.PopupClosedTask;


            if (result != null)
            {
                Data.Color = result;

                var btnColor = (Button)Context.FindByName("btnColor");
                var _convertFromString = new Microsoft.Maui.Graphics.Converters.ColorTypeConverter();
                // The chosen string is stored on the driver unchanged, and that string is what the
                // uniqueness check compares. It is also parsed with the invariant colour converter
                // so btnColor can show it.
                var t = (Microsoft.Maui.Graphics.Color)_convertFromString.ConvertFromInvariantString(result);
                btnColor.BackgroundColor = t;
            }
        }

        private async Task _CancelarCommand()
        {
            // Closes a modal page, while a successful save closes the page with PopAsync.
            await Context.Navigation.PopModalAsync();
        }

        /// <summary>
        /// IsBusy makes an overlapping call return at once, and the finally block clears it again
        /// even when loading fails. Errors are swallowed, so the labels and chart may be left
        /// partly filled.
        /// </summary>
        public async Task LoadData()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                this.ChartPoint.Clear();

                DriverStatsController controller = new DriverStatsController();
                var Stats = await controller.Get(this.Data.ID);

                // Despite the variable names, lblWin shows the number of first places and
                // lblPodios shows places 1 to 3. For results 1, 3, 5 and 1, lblWin shows 2 and
                // lblPodios shows 3.
                var podiumsCount = Stats.Where(d => d.Position == 1).Count();
                var lblWin = ((Context).FindByName("lblWin") as Label);
                lblWin.Text = podiumsCount.ToString();

                var winCount = Stats.Where(d => d.Position <= 3).Count();
                var lblPodio = ((Context).FindByName("lblPodios") as Label);
                lblPodio.Text = winCount.ToString();

                int index = 1;

                // Both counts above cover every result, but the chart keeps only the first nine in
                // the order the controller returns them. For example, 12 results become chart
                // points with Index 1 to 9.
                if (Stats.Count() > 9)
                {
                    Stats = Stats.GetRange(0, 9);
                }

                if (Stats != null)
                {
                    foreach (var stat in Stats)
                    {
                        ChartPoint.Add(new DriverStats() { Index = index, Position = stat.Position });
                        index++;
                    }
                }

                return;
            }
            catch (Exception ex)
            {
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// One chart point: Index is the 1-based place of a result in the list LoadData plots, and
    /// Position is the finishing position recorded for that result.
    /// </summary>
    public class DriverStats
    {
        int index;
        int position;

        public int Index
        {
            get => index;
            set => index = value;
        }

        public int Position
        {
            get => position;
            set => position = value;
        }
    }

}
