/*
 * Edits one track record, whether new or existing, in a page that the view model drives directly.
 * The constructor copies the track's name and length into bindable properties, wires the commands,
 * sets up the navigation bar's single save action and shows the stored picture. Picture commands
 * read bytes from the gallery or camera, show them in the page's "CarImage" element and keep them
 * as Base64 in the track record. Saving copies the edited fields back, inserts or updates through
 * TrackController, broadcasts "TRACK_MODIFY" and leaves the page.
 */
using System.Collections.ObjectModel;
using Mopups.Services;
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// CameraPage is given this instance, and ImageEditResult is the public entry through which a
    /// returned picture stream updates the preview and the track record.
    /// </summary>
    public class TrackEditViewModel : MasterViewModel, IImageParentHelper
    {
        #region fields
        private string name = string.Empty;
        private double lenght;
        /// <summary>
        /// The page this view model was built for; all element lookups and navigation go through
        /// it.
        /// </summary>
        private ContentPage Context;
        /// <summary>
        /// The record being edited; Name and Lenght are only written back into it on save, while
        /// picture changes are written into it at once.
        /// </summary>
        private TrackDB trackdb;
        private ImageSource Image;
        /// <summary>
        /// Decides on save between Insert and Update; true only when the constructor received a
        /// null track.
        /// </summary>
        private bool isNew;
        #endregion
        #region properties
        public string Name { get => name; set => SetProperty(ref name, value); }
        public double Lenght { get => lenght; set => SetProperty(ref lenght, value); }

        #endregion

        #region commands
        public Command LoadItemsCommand { get; set; }
        public Command SelectNewImageCommand { get; set; }
        public Command TakePhotoCommand { get; set; }
        public Command DeletePhotoCommand { get; set; }
        public Command SaveCommand { get; set; }
        public Command CancelarCommand { get; set; }
        public Command SafetyCarConfigCommand { get; set; }
        #endregion

        #region methods
        public TrackEditViewModel(ContentPage context, TrackDB track)
        {
            Context = context;
            Data = false;
            trackdb = track;

            // A null track means creation: a blank TrackDB is made so that later picture and save
            // steps always have a record to write into.
            if (track == null)
            {
                isNew = true;
                trackdb = new TrackDB();
            }
            else
            {
                Name = track.Name;
                Lenght = track.Lenght;
            }

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            SelectNewImageCommand = new Command(async () => await _SelectNewImageCommand());
            TakePhotoCommand = new Command(async () => await _TakePhotoCommand());
            DeletePhotoCommand = new Command(async () => await _DeletePhotoCommand());
            SaveCommand = new Command(async () => await _SaveCommand());
            CancelarCommand = new Command(async () => await _CancelarCommand());
            SafetyCarConfigCommand = new Command(async () => await _SafetyCarConfigCommand());

            // The page must declare elements named "CustomNavigation" and "CarImage"; the casts
            // throw during construction if either is absent.
            var navigation = (CustomNavigationBar)Context.FindByName("CustomNavigation");
            ObservableCollection<NavigationBarCommand> itemsNavBar = new ();
            itemsNavBar.Add(new NavigationBarCommand { Icon = "navsave", Text = ResourceManagerHelper.GetTranslation("General_Save"), Command = SaveCommand });
            navigation.Initialize(true, ResourceManagerHelper.GetTranslation("TrackInfoPage_0"), itemsNavBar, Colors.Transparent);

            var trackimage = (Image)Context.FindByName("CarImage");
            // A null or empty Base64 string falls back to the "nopicture" resource; otherwise the
            // stored string is decoded for display.
            if (string.IsNullOrEmpty(trackdb.Image))
                trackimage.Source = "nopicture";
            else
                trackimage.Source = FileProvider.ImageFromBase64(trackdb.Image);
        }

        /// <summary>
        /// Exceptions from LoadData are caught here, so the command ends quietly instead of
        /// faulting.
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

        async Task _SelectNewImageCommand()
        {
            try
            {
                // The permission prompt is shown only when the check fails, and a refusal ends the
                // command without changing the picture.
                if (!await HardwarePermissionProvider.CheckPermissionMedia())
                {
                    if (!await HardwarePermissionProvider.SetMediaPermission())
                    {
                        return;
                    }
                }

                Stream file = await new MediaService().GetMediaFromFolder();

                // A null stream, for example when nothing is picked, leaves the current picture
                // and record untouched.
                if (file == null) return;

                var byteArray = new byte[file.Length];
                await file.ReadAsync(byteArray, 0, Convert.ToInt32(file.Length));

                // The factory makes a new MemoryStream over the same bytes on each call, so the
                // source can be loaded more than once.
                Image = ImageSource.FromStream(() => new MemoryStream(byteArray));

                var carimage = (Image)Context.FindByName("CarImage");
                carimage.Source = Image;

                // The bytes already read: the stream itself is consumed.
                trackdb.Image = Convert.ToBase64String(byteArray);
            }
            catch (Exception) { }
        }

        async Task _TakePhotoCommand()
        {
            try
            {
                if (!await HardwarePermissionProvider.CheckPermissionCamera())
                {
                    if (!await HardwarePermissionProvider.SetCameraPermission())
                    {
                        return;
                    }
                }

                // On Android the picture is taken through CameraPage, which holds this instance,
                // rather than through MediaService.
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    await Context.Navigation.PushAsync(new CameraPage(this));
                    return;
                }

                // Elsewhere the media capture and the push of the editor page both run on the main
                // thread.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    Stream file = await new MediaService().GetMedia();

                    if (file == null) return;

                    var byteArray = new byte[file.Length];
                    await file.ReadAsync(byteArray, 0, Convert.ToInt32(file.Length));

                    Image = ImageSource.FromStream(() => new MemoryStream(byteArray));
                    await Context.Navigation.PushAsync(new ImageEditorPage(Context, Image));
                });
            }
            catch (Exception) { }
        }

        async Task _DeletePhotoCommand()
        {
#pragma warning disable MA0040
            try
            {
                var carimage = (Image)Context.FindByName("CarImage");
                carimage.Source = "nopicture";
                // An empty string is the same value the constructor treats as "no picture", so a
                // later reopening shows the placeholder.
                trackdb.Image = string.Empty;
            }
            catch (Exception) { }
#pragma warning restore MA0040
        }

        async Task _SaveCommand()
        {
            // An empty or null name shows an error dialog, and nothing is copied or stored.
            if (string.IsNullOrEmpty(Name))
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage("ERROR", "El nombre no puede estar vacío"));
                return;
            }

            trackdb.Name = Name;
            trackdb.Lenght = Lenght;

            // Only a track that came in as null is inserted; one passed in from outside is
            // updated.
            if (isNew)
                await new TrackController().Insert(trackdb);
            else
                await new TrackController().Update(trackdb);

            // Sent after the database call has finished, with the record as sender, so subscribers
            // receive the saved values.
            MessagingCenter.Send(trackdb, "TRACK_MODIFY");

            // Leaving the page is the last step, reached only when validation passed and
            // persistence did not throw.
            await Context.Navigation.PopAsync();
        }

        async Task _DeleteCommand()
        {
            await new TrackController().Delete(trackdb);
        }

        async Task _CancelarCommand()
        {
            await Context.Navigation.PopAsync();
        }

        async Task _SafetyCarConfigCommand()
        {
            await Context.Navigation.PopAsync();
        }

        /// <summary>
        /// The IsBusy check keeps overlapping calls from running together; the finally block clears
        /// it even if the assignment throws.
        /// </summary>
        public async Task LoadData()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                // Exposes the edited record through the Data property, which the constructor set
                // to false.
                Data = trackdb;
            }
            catch (Exception)
            {

            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The work is marshalled to the main thread because it updates a page element; the stream
        /// is read once into bytes that feed both the preview and the record.
        /// </summary>
        public void ImageEditResult(Stream stream)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var carimage = (Image)Context.FindByName("CarImage");
                // The preview and the stored Base64 both come from the returned picture.
                var bytes = FileProvider.ReadToEnd(stream);
                carimage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                trackdb.Image = Convert.ToBase64String(bytes);
            });
        }
        #endregion
    }
}
