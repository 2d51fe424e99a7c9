/*
 * Drives the Light Studio page that lists the Yeelight lights configured for one trigger. The
 * trigger name is passed in and also serves as the page title. Whenever the page appears, LoadData
 * rebuilds ListData from the stored effects whose Trigger equals that name. It takes display names
 * from the device table and marks as connected the lights found among YeelightProvider's
 * discovered devices. The edit, delete, identify and rename commands find a light in ListData by
 * ID or internal id, act through YeelightController, the provider or WrapperEffect, and then
 * reload. Adding a light depends on PurchaseService.online, and scanning runs discovery before
 * reloading.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Evvilio.Clases.Yeelight;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using YeelightAPI;
using Device = YeelightAPI.Device;

namespace Evvilio.ViewModels
{

    public class YeeLightLightsViewModel : BaseViewModel<YeelightLight>
    {

        ContentPage Context;

        public Command LoadItemsCommand { get; set; }
        public Command NewLightCommand { get; set; }
        public Command EditCommand { get; set; }
        public Command DeleteCommand { get; set; }
        public Command IdentifyCommand { get; set; }
        public Command ScanDevicesCommand { get; set; }
        public Command ChangeNameCommand { get; set; }

        /// <summary>
        /// Trigger name for this page: used as its title, as the LoadData filter, and as the
        /// YeelightEventsEnum name parsed before the effect picker opens.
        /// </summary>
        string Name = string.Empty;

            public YeeLightLightsViewModel(ContentPage context, string name)
        {
            Context = context;
            Name = name;
            Context.Title = Name;
            Data = true;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            NewLightCommand = new Command(async () => await _NewLightCommand());
            EditCommand = new Command<long>(async (long ID) => await _EditCommand(ID));
            DeleteCommand = new Command<long>(async (long ID) => await _DeleteCommand(ID));
            IdentifyCommand = new Command<long>(async (long ID) => await _IdentifyCommand(ID));
            ScanDevicesCommand = new Command(async () => await _ScanDevicesCommand());
            ChangeNameCommand = new Command<string>(async (string internalID) => await _ChangeNameCommand(internalID));

            // The page must define a CustomNavigationBar named CustomNavigation; its only action
            // is NewLightCommand.
            CustomNavigationBar customNav = Context.FindByName<CustomNavigationBar>("CustomNavigation");
            ObservableCollection<NavigationBarCommand> nav = new ObservableCollection<NavigationBarCommand>();
            nav.Add(new NavigationBarCommand() { Icon = "navadd", Text = ResourceManagerHelper.GetTranslation("LightStudio_15"), Command = NewLightCommand });           
            customNav.Initialize(true, ResourceManagerHelper.GetTranslation("LIGHT STUDIO"), nav, Colors.Transparent);

            // Because loading is tied to Appearing, the list is rebuilt each time the page is
            // shown, including on return from the add-light page.
            Context.Appearing += Context_Appearing;

      
        }

        private void Context_Appearing(object? sender, EventArgs e)
        {
            // Queues the load on the UI thread without awaiting; exceptions there are not observed.
            MainThread.BeginInvokeOnMainThread(async () =>
             {
                 await LoadData();
             });
        
        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            try
             {
                await LoadData();
             }
             catch (Exception ex)
             {
             }
        }

        private async Task _NewLightCommand()
        {
            YeelightController ctrl = new YeelightController();
            List<YeelightDB> db = await ctrl.GetList();
            // GetList covers stored effects for every trigger, not only this page's. With one or
            // more rows and PurchaseService.online false, a premium dialog is shown instead of the
            // add page.
            if  (db.Count>=1 && !PurchaseService.online)
            {
                await Mopups.Services.MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError"), ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), false, true));
                return;
            }

            await Context.Navigation.PushAsync(new YeelightAddLightPage(Name));
        }

        private async Task _ScanDevicesCommand()
        {         
            // LoadData runs only after the 10-second wait, so devices that reach the provider's
            // list during the wait are marked connected.
            await YeelightProvider.DiscoverDevice();

            // The page must contain a Label named findTxt; its text shows one message during the
            // wait and another afterwards.
            Label findTxt = Context.FindByName<Label>("findTxt");
            MainThread.BeginInvokeOnMainThread(() =>
            {
                findTxt.Text = ResourceManagerHelper.GetTranslation("LightStudio_16");
            });

            await Task.Delay(10000);

            MainThread.BeginInvokeOnMainThread(() =>
            {
                findTxt.Text = ResourceManagerHelper.GetTranslation("LightStudio_17");
            });

            await LoadData();
        }

        private async Task _EditCommand(long ID)
        {
            try
            {
                // First throws when no entry has this ID, and the catch then ends the command
                // without feedback.
                YeelightLight light = ListData.Where((d) => d.ID == ID).First();

                IEnumerable<Device> devices = YeelightProvider.GetDeviceList().Where((d) => d.Id == light.InternalID);
                // The picker needs the live Device, so a light missing from the provider's
                // discovered list is skipped without opening it.
                if (devices.Count() > 0)
                {
                    YeelightEffectConfiguration effect = new YeelightEffectConfiguration();

                    effect.Color = light.Color;
                    effect.Device = devices.First();
                    effect.Effect = light.Effect;
                    effect.Intensity = light.Intensity;

                    // Name must parse as a YeelightEventsEnum member; otherwise Enum.Parse throws
                    // and no popup is shown.
                    YeeLightEffectPickerPage popup = new(effect,(YeelightEventsEnum)Enum.Parse(typeof(YeelightEventsEnum), Name));
                    await Mopups.Services.MopupService.Instance.PushAsync(popup);
                    YeelightEffectConfiguration selected = await popup.PopupClosedTask;



                    // The selected values overwrite the ListData item, which Save persists before
                    // LoadData rebuilds the list from the database.
                    light.Color = selected.Color;
                    light.Effect = selected.Effect;
                    light.Intensity = selected.Intensity;

                    await Save(light);

                    await LoadData();
                }
            } catch (Exception )
            {

            }
        }

        /// <summary>
        /// Finds the stored row by internal id and trigger and copies the color, intensity and
        /// effect name into it; when no row matches, nothing is written.
        /// </summary>
        private async Task Save(YeelightLight light)
        {
            YeelightController ctrl = new YeelightController();
            YeelightDB db = ctrl.FindEffect(light.InternalID, light.Trigger).Result;
            if (db != null)
            {
                db.Color = light.Color;
                db.Intensity = light.Intensity;
                db.Effect = light.Effect.ToString();
                await new YeelightController().Update(db);
            }
        }

        private async Task _DeleteCommand(long ID)
        {
            try
            {
                CustomDialogPage popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Borrar"), ResourceManagerHelper.GetTranslation("General_DeleteAsk"), true, true);
                await Mopups.Services.MopupService.Instance.PushAsync(popup);
                // Only a true answer from the confirmation popup leads to deletion.
                bool answer = await popup.PopupClosedTask;

                if (answer)
                {

                    YeelightLight light = ListData.Where((d) => d.ID == ID).First();
                    YeelightController ctrl = new YeelightController();
                    // The row to delete is found by the light's internal id and trigger, not by
                    // the ID passed to the command.
                    YeelightDB db = ctrl.FindEffect(light.InternalID, light.Trigger).Result;
                    if (db != null)
                    {
                        await ctrl.Delete(db);
                    }
                    await LoadData();
                }


            }
            catch (Exception)
            {

            }
        }

        protected async Task _ChangeNameCommand(string internalID)
        {
            try
            {
                // The light's current display name seeds the rename popup; a null answer leaves
                // everything unchanged.
                CircuitEditControlPage popup = new CircuitEditControlPage(ListData.Where(d => d.InternalID == internalID).First().Name);
                await Mopups.Services.MopupService.Instance.PushAsync(popup);
                string answer = await popup.PopupClosedTask;

                if (answer != null)
                {
                    YeelightController ctrl = new YeelightController();
                    // The name lives in the device table: an existing row for this internal id is
                    // updated, otherwise a new row is inserted.
                    List<YeelightDeviceDB> device = await ctrl.GetDeviceByInternalID(internalID);
                    if (device.Count > 0)
                    {
                        device.First().Name = answer;
                        await ctrl.UpdateDevice(device.First());
                    }
                    else {
                        YeelightDeviceDB db = new YeelightDeviceDB();
                        db.InternalID = internalID;
                        db.Name = answer;
                        await ctrl.InsertDevice(db);
                    }

                        // Also renames the in-memory device in the provider's list. First throws
                        // when the device has not been discovered, which skips the reload,
                        // although the database name is already written by then.
                        YeelightProvider.GetDeviceList().Where((d) => d.Id == internalID).First().Name = answer;

                    await LoadData();
                }

            }
            catch (Exception ex)
            {

            }
        }

        private async Task _IdentifyCommand(long ID)
        {
            try
            {
                YeelightLight light = ListData.Where((d) => d.ID == ID).First();
                IEnumerable<Device> devices = YeelightProvider.GetDeviceList().Where((d) => d.Id == light.InternalID);
                if (devices.Count() > 0)
                {
                    YeelightEffectConfiguration config = new YeelightEffectConfiguration();
                    // Builds an Identify effect from the light's stored color and intensity and
                    // sends it straight to the device without saving anything.
                    config.Effect = YeelightEffectEnum.Identify;
                    config.Device = devices.First();
                    config.Color = light.Color;
                    config.Intensity = light.Intensity;

                   
                    new WrapperEffect().SetEffect(config.Device, config);
                }
            }
            catch (Exception)
            {

            }
         }


        /// <summary>
        /// Method that load data into OBSERVABLE collection
        /// /// </summary>
        /// <returns></returns>
        public async Task LoadData()
        {
            // A load requested while another is running is dropped.
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // Data stays true when no stored effect matches this trigger and becomes false
                // once at least one light is listed.
                Data = true;
                // The existing collection is cleared in place rather than replaced.
                ListData.Clear();


                YeelightController ctrl = new YeelightController();

                List<YeelightDB> results = await ctrl.GetList();

                foreach (YeelightDB db in results.Where((d) => d.Trigger == Name))
                {
                    YeelightLight light = new YeelightLight();

                    light.ID = db.ID;
                    light.InternalID = db.InternalID;
                    // The name given by a rename is kept in the device table; without one, the device id.
                    List<YeelightDeviceDB> names = await ctrl.GetDeviceByInternalID(db.InternalID);
                    light.Name = (names.Count == 0) ? light.InternalID : names.First().Name;
                    light.Trigger = db.Trigger;
                    // The stored effect text must parse as a YeelightEffectEnum member; otherwise
                    // the catch ends the load, keeping the lights already added.
                    light.Effect = (YeelightEffectEnum)Enum.Parse(typeof(YeelightEffectEnum), db.Effect);
                    light.EffectName = db.Effect;
                    light.Color = db.Color;
                    light.Intensity = db.Intensity;

                    // Connected is set only when a device with the same id is currently in the
                    // provider's list; otherwise it is left unset.
                    if (YeelightProvider.GetDeviceList().Where((d) => d.Id == db.InternalID).Count() > 0)
                    {
                        light.Connected = true;
                    }

                    ListData.Add(light);

                }

                if (ListData.Count() > 0)
                {
                    Data = false;
                }
                return;

            }
            catch (Exception ex)
            {
                return;
            }
            finally
            {
                // Released in finally, so a failed load does not block later ones.
                IsBusy = false;
            }

        }

        
    }
}
