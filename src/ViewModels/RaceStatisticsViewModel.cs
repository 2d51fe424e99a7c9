/*
 * Loads stored race results, turns each one into a race statistics item, and lists them newest
 * first so a chosen race can be opened in a results page. The constructor keeps the page, sets up
 * both commands and fills in the page's navigation bar, which it finds by name. LoadItemsCommand
 * runs LoadData, which rebuilds ListData, while IsBusy stops loads from overlapping.
 * DetailViewCommand finds a race in ListData by ID and pushes a RaceResultsPage for it.
 */
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using System.Collections.ObjectModel;

namespace Evvilio.ViewModels
{
    public class DriverLapTimes
    {
        private int lap;
        public int Lap
        {
            get { return lap; }
            set { lap = value; }
        }

        private double time;
        public double Time
        {
            get { return time; }
            set { time = value; }
        }
    }

    public class RaceStatisticsViewModel : BaseViewModel<RaceStatistics>
    {
        ContentPage Context;

        public Command LoadItemsCommand { get; set; }
        public Command DetailViewCommand { get; set; }
        public RaceStatisticsViewModel(ContentPage context)
        {
            Context = context;

            // Data starts true and is set to false only after a load returns at least one race.
            Data = true;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            // The command parameter arrives as a long race ID.
            DetailViewCommand = new Command<long>(async (ID) => await _DetailViewCommand(ID));

            // Inicialitzem la barra de navegació
            CustomNavigationBar customNavigationBar = Context.FindByName<CustomNavigationBar>("CustomNavigation");
            // The collection is empty, so the bar gets no right-hand commands.
            ObservableCollection<NavigationBarCommand> RightCommands = new ObservableCollection<NavigationBarCommand>();

            customNavigationBar.Initialize(true, ResourceManagerHelper.GetTranslation("MainPage_22"), RightCommands, Colors.Transparent);
        }

        /// <summary>
        /// Exceptions from LoadData are caught here and dropped.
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

        private async Task _DetailViewCommand(long ID)
        {
            // Assumes the ID comes from an item currently in ListData; nothing opens if a reload
            // has since cleared or replaced the list.
            var race = ListData.FirstOrDefault(d => d.ID == ID);
            if (race == null)
                return;
            await Context.Navigation.PushAsync(new RaceResultsPage(race));
        }
        public async Task LoadData()
        {
            // A call made while a load is still running returns at once, so repeated triggers
            // don't start parallel loads.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                // The list is cleared before the fetch, so if deserializing fails partway it holds
                // only the races added so far.
                ListData.Clear();
                
                RaceResultsController raceResults = new RaceResultsController();
                // Sorting on Date descending puts the newest race first; each record's Data string
                // holds a serialized RaceStatistics.
                foreach (RaceResultsDB race in (await raceResults.GetList()).OrderByDescending(d => d.Date))
                {
                    RaceStatistics raceData = Newtonsoft.Json.JsonConvert.DeserializeObject<RaceStatistics>(race.Data);
                    ListData.Add(raceData);
                }

                // On an empty result, Data keeps its value and the lblEmpty label shows the
                // no-data text instead.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = false;
                    if (ListData.Count > 0)
                    {
                        Data = false;
                    }
                    else
                    {
                        Context.FindByName<Label>("lblEmpty").Text = ResourceManagerHelper.GetTranslation("General_NoData");
                    }
                });

            }
            catch (Exception)
            {

            }
            finally
            {
                // IsBusy is cleared even after a failure, so the guard at the top never stays
                // locked.
                IsBusy = false;
            }
        }
    }
}
