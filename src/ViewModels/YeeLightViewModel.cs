/*
 * Backs the Light Studio start page, which lists twelve fixed trigger events. Each event carries a
 * localized description and the number of stored Yeelight effects attached to it. LoadData runs
 * whenever the page appears. It builds the event list anew, then queries YeelightController once
 * per trigger to fill Count and CountFormat. Selecting an event opens YeelightEventPage for that
 * event's trigger string.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;

namespace Evvilio.ViewModels
{

    public class YeeLightViewModel : BaseViewModel<YeelightEvent>
    {

        ContentPage Context;
 
        public Command LoadItemsCommand { get; set; }
        public Command EventSelectCommand { get; set; }

        public YeeLightViewModel(ContentPage context)
        {
            Context = context;
            Data = true;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            EventSelectCommand = new Command<string>(async (string eventName) => await _EventSelectCommand(eventName));

            CustomNavigationBar customNav = Context.FindByName<CustomNavigationBar>("CustomNavigation");
            ObservableCollection<NavigationBarCommand> nav = new ObservableCollection<NavigationBarCommand>();
            // The bar gets an empty command collection, and its title is passed literally rather
            // than through ResourceManagerHelper.
            customNav.Initialize(true, "LIGHT STUDIO", nav, Colors.Transparent);

            Context.Appearing += Context_Appearing;

      
        }

        private void Context_Appearing(object? sender, EventArgs e)
        {
            // The load is queued on the main thread and not awaited, so the Appearing handler
            // returns immediately.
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

        private async Task _EventSelectCommand(string trigger)
        {

            // The event's Trigger string is handed to the next page unchanged.
            await Context.Navigation.PushAsync(new YeelightEventPage(trigger));
         }


        /// <summary>
        /// Method that load data into OBSERVABLE collection
        /// /// </summary>
        /// <returns></returns>
        public async Task LoadData()
        {
            // A load requested while another is running is dropped, leaving the current list as it
            // is.
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // A new collection on each load means the counts are re-read from the database on
                // every appearance.
                ListData = new ObservableCollection<YeelightEvent>();

                try {
                    // Name and Trigger carry the same string; Trigger is the key later passed to
                    // FindEffectByTrigger.
                    ListData.Add(new YeelightEvent { Name = "OnConnected", Description = ResourceManagerHelper.GetTranslation("LightStudio_0"), Trigger = "OnConnected" });
                    ListData.Add(new YeelightEvent { Name = "OnApplicationClose", Description = ResourceManagerHelper.GetTranslation("LightStudio_1"), Trigger = "OnApplicationClose" });
                    ListData.Add(new YeelightEvent { Name = "OnRaceNotStarted", Description = ResourceManagerHelper.GetTranslation("LightStudio_2"), Trigger = "OnRaceNotStarted"  });
                    ListData.Add(new YeelightEvent { Name = "OnRedLight", Description = ResourceManagerHelper.GetTranslation("LightStudio_3"), Trigger = "OnRedLight" });
                    ListData.Add(new YeelightEvent { Name = "OnGreenLight", Description = ResourceManagerHelper.GetTranslation("LightStudio_4"), Trigger = "OnGreenLight" });
                    ListData.Add(new YeelightEvent { Name = "OnFirstLap", Description = ResourceManagerHelper.GetTranslation("LightStudio_5"), Trigger = "OnFirstLap" });
                    ListData.Add(new YeelightEvent { Name = "OnWin", Description = ResourceManagerHelper.GetTranslation("LightStudio_6"), Trigger = "OnWin" });
                    ListData.Add(new YeelightEvent { Name = "OnBox", Description = ResourceManagerHelper.GetTranslation("LightStudio_7"), Trigger = "OnBox" });
                    ListData.Add(new YeelightEvent { Name = "OnBoxEmpty", Description = ResourceManagerHelper.GetTranslation("LightStudio_8"), Trigger = "OnBoxEmpty" });
                    ListData.Add(new YeelightEvent { Name = "OnSunnyWeather", Description = ResourceManagerHelper.GetTranslation("LightStudio_9"), Trigger = "OnSunnyWeather" });
                    ListData.Add(new YeelightEvent { Name = "OnCloudyWeather", Description = ResourceManagerHelper.GetTranslation("LightStudio_10"), Trigger = "OnCloudyWeather" });
                    ListData.Add(new YeelightEvent { Name = "OnRainWeather", Description = ResourceManagerHelper.GetTranslation("LightStudio_11"), Trigger = "OnRainWeather" });

                    YeelightController ctrl = new YeelightController();
                    foreach (YeelightEvent ev in ListData)
                    {
                    
                        // Queries run one per event, in sequence. For example, if two stored
                        // effects use OnWin, its Count is 2 and CountFormat is "2" followed by a
                        // space and the LightStudio_12 translation.
                        List<YeelightDB> l = await ctrl.FindEffectByTrigger(ev.Trigger);
                        ev.Count = l.Count();
                        ev.CountFormat = string.Format("{0} {1}", ev.Count, ResourceManagerHelper.GetTranslation("LightStudio_12"));
                    }
                } catch (Exception sql) {

                    // Any failure while building or counting shows an error dialog with the
                    // exception message; events added before the failure stay in the list.
                    await Mopups.Services.MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), sql.Message, false, true));
                }



                return;

            }
            finally
            {
                // Released in finally, so a later appearance can load again even after an error or
                // a failing dialog push.
                IsBusy = false;
            }

        }

    

    }
}
