/*
 * Backs a page that creates or edits one car record (CarDB). The constructor copies an existing
 * record into bindable properties, selects its brand in the brand picker, builds the navigation
 * bar with a Save button and shows the stored picture. The picker handlers write their choices
 * straight into the record, while Name, Iman, Digital and Analogic are copied in only when saving.
 * Pictures come from the gallery or camera, pass through ImageEditorPage, and ImageEditResult
 * stores a given image on the record as Base64. Saving validates the record, inserts or updates it
 * through CarController, sends "CAR_MODIFY" through MessagingCenter and pops the page.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Mopups.Pages;
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Utils;
using Evvilio.Views.NavigationBar;

namespace Evvilio.ViewModels
{
	/// <summary>
	/// Implements IImageParentHelper, and on Android passes itself to CameraPage as that helper.
	/// </summary>
	public class CarDetailViewModel : MasterViewModel, IImageParentHelper
    {
        public Command LoadItemsCommand { get; set; }
        public Command SelectNewImageCommand { get; set; }
        public Command TakePhotoCommand { get; set; }
        public Command DeletePhotoCommand { get; set; }
        public Command DesVincularCommand { get; set; }
        public Command SaveCommand { get; set; }
        public Command CancelarCommand { get; set; }

        /// <summary>
        /// Picker-change handlers: each looks up its picker on the page by name and writes the
        /// current choice into cardb at once, not at save time.
        /// </summary>
        public Command SelectPasoPorMeta { get; set; }
        public Command SelectMaker { get; set; }
        public Command SelectScale { get; set; }
        public Command SelectBrand { get; set; }

        private string name = string.Empty;
        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        private bool iman;
        public bool Iman { get => iman; set => SetProperty(ref iman, value); }

        private int sound;
        public int Sound { get => sound; set => SetProperty(ref sound, value); }

        private bool analogic;
        public bool Analogic { get => analogic; set => SetProperty(ref analogic, value); }

        private bool digital;
        public bool Digital { get => digital; set => SetProperty(ref digital, value); }



        /// <summary>
        /// Of these three indexes, only BrandIndex is assigned here, by the constructor's search of
        /// the brand picker.
        /// </summary>
        private int makerindex;
        public int MakerIndex { get => makerindex; set => SetProperty(ref makerindex, value); }

        private int scaleindex;
        public int ScaleIndex { get => scaleindex; set => SetProperty(ref scaleindex, value); }

        private int brandindex;
        public int BrandIndex { get => brandindex; set => SetProperty(ref brandindex, value); }


        /// <summary>
        /// Context is the page whose named controls are fetched with FindByName; cardb is the
        /// record being edited; Image holds the latest picked or edited picture; isNew makes save
        /// call Insert instead of Update.
        /// </summary>
        private Microsoft.Maui.Controls.ContentPage Context;
        private CarDB cardb;
        private Microsoft.Maui.Controls.ImageSource Image;
        private bool isNew;
        /// <summary>
        /// A null car means a new record: isNew is set and a fresh CarDB is used, so the bindable
        /// properties keep their defaults. The whole body is inside one try, so an exception skips
        /// every later step without the constructor throwing.
        /// </summary>
        public CarDetailViewModel(Microsoft.Maui.Controls.ContentPage context, CarDB car)
        {
            try
            {
                Context = context;
                Data = false;

                cardb = car;
                if (car == null)
                {
                    isNew = true;
                    cardb = new CarDB();

                }
                else
                {
                    Name = car.Nombre;
                    Iman = car.Iman;
                    Sound = car.Sound;
                    Analogic = car.Analogic;
                    Digital = car.Digital;


                    // This search relies on the brand picker already holding its items when the
                    // view model is built.
                    bool a = false; var picker = Context.FindByName("pickerBrand") as Microsoft.Maui.Controls.Picker;

                    a = false;
                    //buscamos en la lista del picker si lo tenemos y sacamos la lista y seleccionamos el que vamos a editar
                    for (int i = 0; i < picker.Items.Count(); i++)

                    {
                        // Matching uses string equality, so with items ["A","B","C"] and Brand "B"
                        // the loop stops with BrandIndex 1.
                        if (picker.Items[i] == car.Brand)
                        {
                            a = true;
                            BrandIndex = i;
                            break;
                        }
                    }

                    // A brand that is null or not in the list falls back to the first item.
                    if (!a)
                    {
                        BrandIndex = 0;
                    }

                }


                LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
                SelectNewImageCommand = new Command(async () => await _SelectNewImageCommand());
                SelectPasoPorMeta = new Command(async () => await _SelectPasoPorMeta());
                SelectMaker = new Command(async () => await _SelectMaker());
                SelectScale = new Command(async () => await _SelectScale());
                SelectBrand = new Command(async () => await _SelectBrand());

                TakePhotoCommand = new Command(async () => await _TakePhotoCommand());
                DeletePhotoCommand = new Command(async () => await _DeletePhotoCommand());

                // The commands are created before the navigation bar so that SaveCommand is not
                // null when it is handed to the Save button below.
                SaveCommand = new Command(async () => await _SaveCommand());
                CancelarCommand = new Command(async () => await _CancelarCommand());

                //creamos la navbar
                var nav = this.Context.FindByName("CustomNavigation") as CustomNavigationBar;

                var collection = new System.Collections.ObjectModel.ObservableCollection<NavigationBarCommand>();

                collection.Add(new NavigationBarCommand
                {
                    Icon = "navsave",
                    Text = ResourceManagerHelper.GetTranslation("General_Save"),
                    Command = SaveCommand,
                });

                // The bar gets a single Save action and a transparent background.
                nav.Initialize(true, ResourceManagerHelper.GetTranslation("CarDetailPage_10"), collection, Colors.Transparent);

                //cargamos la imagen
                var logo = context.FindByName("CarImage") as Microsoft.Maui.Controls.Image;
                // An empty Image string is the "no picture" state; anything else is treated as
                // Base64 and decoded.
                if (string.IsNullOrEmpty(this.cardb.Image))
                {
                    logo.Source = "nopicture.png";
                }
                else
                {
                    logo.Source = FileProvider.ImageFromBase64(this.cardb.Image);
                }
            }
            catch (Exception ex)
            {

            }
        }





        /// <summary>
        /// Delegates to LoadData; any exception is swallowed.
        /// </summary>
        protected async override Task ExecuteLoadItemsCommand()
        {
            try
            {

                await this.LoadData();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Permission is checked first and requested only if missing; if the request is refused the
        /// command ends without opening the gallery.
        /// </summary>
        private async Task _SelectNewImageCommand()
        {

            //pedimos permisos
            try
            {
                if (!await HardwarePermissionProvider.CheckPermissionMedia())
                {
                    if (!await HardwarePermissionProvider.SetMediaPermission())
                    {
                        return;
                    }
                }

                Stream read = await (new MediaService()).GetMediaFromFolder();

                // A null stream ends the command with no change to the record.
                if (read == null)
                {
                    return;
                }

                // The buffer is sized from Length, so the stream must report its length; a length
                // above int.MaxValue makes Convert.ToInt32 throw, which the catch absorbs.
                byte[] byteArray = new byte[read.Length];
                await read.ReadAsync(byteArray, 0, Convert.ToInt32(read.Length));

                // The factory wraps the same bytes in a new MemoryStream on each call, so the
                // source can be read again from the start.
                this.Image = Microsoft.Maui.Controls.ImageSource.FromStream(() => { return new MemoryStream(byteArray); });

                // The picture is not stored on the record here; cardb.Image changes only when
                // ImageEditResult receives an image.
                await this.Context.Navigation.PushAsync(new Evvilio.Views.ImageEditorPage(this.Context, this.Image));
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Same permission pattern as the gallery path, using the camera permission.
        /// </summary>
        private async Task _TakePhotoCommand()
        {
            try
            {
                //pedimos permisos
                if (!await HardwarePermissionProvider.CheckPermissionCamera())
                {
                    if (!await HardwarePermissionProvider.SetCameraPermission())
                    {
                        return;
                    }
                }

                //vemos si estamos en android y nos vamos a usar el character de terceros
                if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
                {
                    // Android uses CameraPage, which gets this view model as its
                    // IImageParentHelper.
                    await this.Context.Navigation.PushAsync(new Evvilio.Views.CameraPage(this));
                }
                else
                {
                    // Other platforms capture through MediaService on the main thread and then
                    // follow the gallery path into the editor.
                    await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        Stream read = await (new MediaService()).GetMedia();

                        if (read == null)
                        {
                            return;
                        }

                        byte[] byteArray = new byte[read.Length];
                        await read.ReadAsync(byteArray, 0, Convert.ToInt32(read.Length));

                        this.Image = Microsoft.Maui.Controls.ImageSource.FromStream(() => { return new MemoryStream(byteArray); });

                        await this.Context.Navigation.PushAsync(new Evvilio.Views.ImageEditorPage(this.Context, this.Image));
                    });
                }


            }
            catch (Exception ex)
            {
            }
        }



        /// <summary>
        /// Shows the placeholder and clears cardb.Image to empty, which the constructor reads as
        /// "no picture"; the change is stored only if the record is saved.
        /// </summary>
        private async Task _DeletePhotoCommand()
        {

            try
            {
                var logo = this.Context.FindByName("CarImage") as Microsoft.Maui.Controls.Image;
                logo.Source = "nopicture.png";
                this.cardb.Image = string.Empty;
            }
            catch (Exception ex)
            {

            }


        }




        private async Task _SelectPasoPorMeta()
        {

            try
            {
                var picker = this.Context.FindByName("pickerSound") as Microsoft.Maui.Controls.Picker;

                // The selected index itself is the stored sound value, and 0 counts as no sound.
                this.cardb.Sound = picker.SelectedIndex;

                // A preview plays only for a nonzero index after the first call, e.g. index 3
                // plays CarSoundUtil.ParseSound(3).
                if (picker.SelectedIndex != 0 && !this.firstTimeSound)
                {
                    var sound = CarSoundUtil.ParseSound(picker.SelectedIndex);
                    Platform.Services.AudioService.PlayAudioFile(sound);
                }

                // The first call only clears the flag, so no preview plays on it.
                if (this.firstTimeSound)
                {
                    this.firstTimeSound = false;
                }

            }
            catch (Exception ex)
            {

            }
        }


        private async Task _SelectMaker()
        {

            try
            {
                var picker = this.Context.FindByName("pickerMaker") as Microsoft.Maui.Controls.Picker;

                // With nothing selected, SelectedItem is null and ToString throws; the catch
                // leaves Maker unchanged. The same holds for Scale and Brand below.
                this.cardb.Maker = picker.SelectedItem.ToString();

            }
            catch (Exception ex)
            {

            }
        }


        private async Task _SelectScale()
        {

            try
            {
                var picker = this.Context.FindByName("pickerScale") as Microsoft.Maui.Controls.Picker;
                this.cardb.Scale = picker.SelectedItem.ToString();

            }
            catch (Exception ex)
            {

            }
        }



        private async Task _SelectBrand()
        {

            try
            {
                var picker = this.Context.FindByName("pickerBrand") as Microsoft.Maui.Controls.Picker;
                this.cardb.Brand = picker.SelectedItem.ToString();

            }
            catch (Exception ex)
            {

            }
        }




        /// <summary>
        /// Starts true so that the first sound-picker change plays no preview.
        /// </summary>
        private bool firstTimeSound = true;

        private async Task _SaveCommand()
        {
            // Checks run in order and each one stops the save: an empty name first, then a paid
            // sound.
            if (string.IsNullOrEmpty(this.Name))
            {
                var page = new Evvilio.Views.CustomDialogPage("ERROR", "El nombre no puede estar vacío", false, true);

                await Mopups.Services.MopupService.Instance.PushAsync(page, true);

                return;
            }


            // Any nonzero sound needs PurchaseService.online; Sound was already written to cardb
            // by the picker handler.
            if (this.cardb.Sound != 0 && !PurchaseService.online)
            {
                var page = new Evvilio.Views.CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError"), ResourceManagerHelper.GetTranslation("General_PremiumErrorDescriptionCarSound"), false, true);
                await Mopups.Services.MopupService.Instance.PushAsync(page, true);
                return;
            }


            // Only these fields are copied here; Sound, Maker, Scale, Brand and Image were set on
            // cardb earlier.
            this.cardb.Nombre = this.Name;
            this.cardb.Iman = this.Iman;
            
            this.cardb.Digital = this.Digital;
            this.cardb.Analogic = this.Analogic;

            if (this.isNew)
            {
                // This handler has no try/catch, so a failing Insert or Update ends it before the
                // message is sent and the page is popped.
                await (new CarController()).Insert(this.cardb);
            }
            else

            {
                await (new CarController()).Update(this.cardb);
            }

            // The saved record is the sender, so subscribers to "CAR_MODIFY" receive the updated
            // CarDB.
            Microsoft.Maui.Controls.MessagingCenter.Send(this.cardb, "CAR_MODIFY");
            await this.Context.Navigation.PopAsync(true);
        }

        private async Task _DeleteCommand()
        {
            await (new CarController()).Delete(this.cardb);
        }

        private async Task _CancelarCommand()
        {
            await this.Context.Navigation.PopAsync(true);
        }


        /// <summary>
        /// IsBusy guards against overlapping loads; the finally block clears it even when the body
        /// fails.
        /// </summary>
        public async Task LoadData()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                // Publishes the record being edited, replacing the false set in the constructor.
                this.Data = this.cardb;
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
        /// Work runs on the main thread because it touches the Image control; the stream is read
        /// inside the posted action, so it must stay readable until then.
        /// </summary>
        public void ImageEditResult(Stream stream)
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => {
                var logo = Context.FindByName("CarImage") as Microsoft.Maui.Controls.Image;
                var bytes = FileProvider.ReadToEnd(stream);
                this.Image = Microsoft.Maui.Controls.ImageSource.FromStream(() => { return new MemoryStream(bytes); });
                logo.Source = this.Image;

                // The record keeps the image as Base64, the same form the constructor decodes with
                // FileProvider.ImageFromBase64.
                this.cardb.Image = Convert.ToBase64String(bytes);
            });
        }
    }


}
