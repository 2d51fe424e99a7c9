/*
 * Loads the global ranking from the server into the list and opens a user's profile on tap. Each
 * load replaces the whole list, and a null reply leaves it empty.
 */
using Evvilio.Services;
using Evvilio.Views.Online;
using SyneDex.Entities;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// Backs the online statistics: the global ranking, users by points (api/Track/GetGlobalRankingList).
    /// Data is true while the ranking is empty.
    /// </summary>
    public class OnlineStatisticsViewModel : BaseViewModel<Global_Ranking>
    {
        public Command LoadItemsCommand { get; set; }
        public Command OpenUserProfileCommand { get; set; }

        ContentPage Context;

        public OnlineStatisticsViewModel(ContentPage context)
        {
            Context = context;
            // Data starts true, so the empty notice shows until a ranking with entries arrives.
            Data = true;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            OpenUserProfileCommand = new Command<string>(async (string id) => await Context.Navigation.PushAsync(new UserPage(id, false)));
        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            // A load that is already running makes this call return at once.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                ServiceConnect<List<Global_Ranking>> service = new ServiceConnect<List<Global_Ranking>>();
                var list = await service.RefreshDataAsync("api/Track/GetGlobalRankingList", "", true);
                ListData.Clear();
                foreach (var rank in list ?? new List<Global_Ranking>())
                    ListData.Add(rank);
                // Data turns false only once at least one entry has come back.
                Data = ListData.Count == 0;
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
}
