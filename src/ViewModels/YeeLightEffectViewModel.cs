/*
 * Backs the page where one effect is configured for a Yeelight device on a named trigger event.
 * The constructor fills Config with the device, and with a color and intensity taken from a stored
 * effect lookup or with defaults when that lookup returns null; it records which case occurred in
 * creating. SelectColorCommand sets Config.Effect from the bound string, opens the picker popup
 * and copies back the chosen color. SaveCommand then writes the device id, effect, trigger and
 * color through YeelightController, choosing Update or Insert from creating and IsEdit.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Evvilio.Clases.Yeelight;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using YeelightAPI;
using Device = YeelightAPI.Device;


namespace Evvilio.ViewModels
{

    public class YeeLightEffectViewModel : BaseViewModel<YeelightEffect>
    {

        ContentPage Context;
        string EventName;
        Device Device;
        /// <summary>
        /// Set by the constructor: false when the stored-effect lookup returned null, true
        /// otherwise; _SaveCommand reads it together with IsEdit.
        /// </summary>
        bool creating;
        /// <summary>
        /// Working configuration shared by the constructor, the picker popup and _SaveCommand; the
        /// popup is handed this instance.
        /// </summary>
        YeelightEffectConfiguration Config;
        bool IsEdit;

        public Command LoadItemsCommand { get; set; }
        public Command SelectColorCommand { get; set; }
        public Command SaveCommand { get; set; }

            public YeeLightEffectViewModel(ContentPage context, Device device, string eventName, bool isEdit=false)
        {
            Context = context;
            EventName = eventName;
            Device = device;
            IsEdit = isEdit;
            Data = true;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            SelectColorCommand = new Command<string>(async (string internalID) => await _SelectColorCommand(internalID));
            SaveCommand = new Command(async () => await _SaveCommand());



            YeelightDB db = new YeelightDB();
            db.InternalID = Device.Id;
            db.Trigger = EventName;

            Config = new YeelightEffectConfiguration();
            Config.Device = device;

            YeelightController ctrl = new YeelightController();
            YeelightDB sel = ctrl.FindEffect("","").Result;

            // A null lookup result selects the default color and full intensity and ends the
            // constructor early.
            if (sel == null)
            {
                Config.Color = "#FFFFF";
                Config.Intensity = 100;
                creating = false;
                return;
            }
            
            Config.Color = sel.Color;
            Config.Intensity = sel.Intensity;
            creating = true;
        }


        //https://stackoverflow.com/questions/11129672/popup-dialog-using-mvvm
        protected async Task _SelectColorCommand(string effect)
        {
            try
            {
                // A name that is not a YeelightEffectEnum member throws here, and the catch ends
                // the command with Config unchanged.
                Config.Effect = (YeelightEffectEnum)Enum.Parse(typeof(YeelightEffectEnum),effect);
    
                // EventName must also parse as a YeelightEventsEnum member, or the popup is never
                // shown.
                YeeLightEffectPickerPage popup = new(Config,(YeelightEventsEnum)Enum.Parse(typeof(YeelightEventsEnum), EventName));
                await Mopups.Services.MopupService.Instance.PushAsync(popup);
                // Execution resumes only once the popup's completion task finishes; of its result,
                // only the color is copied into Config.
                YeelightEffectConfiguration selected = await popup.PopupClosedTask;

                Config.Color = selected.Color; ;
            }
            catch (Exception ex)
            {
            }
        }

        private async Task _SaveCommand()
        {
            try
            {
                YeelightDB db = new YeelightDB();
                db.InternalID = Device.Id;
                db.Effect = Config.Effect.ToString(); ;
                db.Trigger = EventName;
                db.Color = Config.Color; ;

                // creating false calls Update, creating true with IsEdit calls Update, and
                // creating true without IsEdit calls Insert.
                if (!creating)
                {
                    await new YeelightController().Update(db);
                } else if (IsEdit)
                {
                    await new YeelightController().Update(db);
                } else
                {
                    await new YeelightController().Insert(db);
                }

            }
            catch (Exception ex)
            {
            }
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


        /// <summary>
        /// Method that load data into OBSERVABLE collection
        /// /// </summary>
        /// <returns></returns>
        public async Task LoadData()
        {
            // A call made while another load is running returns at once without loading.
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // ListData is replaced rather than cleared, so after every load the single Fixed
                // option is the whole list.
                ListData = new ObservableCollection<YeelightEffect>();

                ListData.Add(new YeelightEffect { Name = "Fixed", Effect = YeelightEffectEnum.Fixed });
                return;

            }
            catch (Exception ex)
            {
                return;
            }
            finally
            {
                IsBusy = false;
            }
           
        }



    }
}
