/*
 * Hosts an SfImageEditor that edits an image for a parent page and hands the result back. The
 * constructor loads the image, hides the 4:3 toolbar option and hooks the editor events, and each
 * loaded image gets a square crop. The save button calls editor.Save, whose output arrives through
 * ImageSaving. That handler passes the stream to the parent's binding context and pops this page.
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
    public class ImageEditorViewModel : MasterViewModel
    {
        private readonly ContentPage Context;
        private readonly ContentPage Parent;
        private ImageSource Image;
        public Command LoadItemsCommand { get; set; }
        private SfImageEditor editor;

        public Command SaveCommand { get; set; }
        public ImageEditorViewModel(ContentPage context, ContentPage parent, ImageSource image)
        {
            this.Context = context;
            this.Parent = parent;
            this.Data = image;

            editor = (SfImageEditor)Context.FindByName("editor");
            editor.Source = image;
            editor.SetToolbarItemVisibility("4:3", false);
            editor.ImageSaving += Editor_ImageSaving;
            editor.ImageLoaded += Editor_ImageLoaded;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            SaveCommand = new Command(async () => await _SaveCommand());


            CustomNavigationBar navbar = (CustomNavigationBar)this.Context.FindByName("CustomNavigation");
            ObservableCollection<NavigationBarCommand> toolbar = new ObservableCollection<NavigationBarCommand>() {
                new NavigationBarCommand() { Icon = "navadd", Text = ResourceManagerHelper.GetTranslation("DriverEditPage_1"), Command = SaveCommand }
            };

            navbar.Initialize(true, "Editor", toolbar, Colors.Transparent);


        }

        private void Editor_ImageLoaded(object? sender, EventArgs args)
        {
            // Crops at a 1:1 ratio, so the saved result is square like the 300 by 300 export size.
            editor.Crop(1, 1);
        }

        private void Editor_ImageSaving(object sender, ImageSavingEventArgs args)
        {
            // This work is queued on the main thread because it updates the parent and navigates.
            // The call is not awaited, so the handler returns first. The parent's BindingContext
            // must implement IImageParentHelper, otherwise the cast throws.
            MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Código que se ejecutará en el hilo principal
                Stream stream = args.ImageStream;
                ((IImageParentHelper)((ContentPage)Parent).BindingContext).ImageEditResult(stream);
                await Context.Navigation.PopAsync();

            });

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

        private async Task _SaveCommand()
        {
            try
            {
                // Exports a PNG at 300 by 300. Nothing is returned here; the image comes back
                // through ImageSaving.
                editor.Save(ImageFileType.Png, null, null, new Microsoft.Maui.Graphics.Size(300, 300));
            }
            catch (Exception)
            {
                //Error...
            }
        }


        public async Task LoadData()
        {
            // Reentrant calls return at once; the body is empty.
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
