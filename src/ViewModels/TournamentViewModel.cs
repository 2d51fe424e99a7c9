/*
 * Loads the tournaments from the server into ListTournaments and decodes each tournament's Base64
 * image. When the reply is empty, it also sets the page's empty label, found by name, to the
 * no-data text.
 */
using System.Collections.ObjectModel;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Providers;
using Evvilio.Services;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// Backs the tournaments page: the list from api/Tournament/GetTournaments. Data is true (the loading notice,
    /// General_NoData once an empty list is back) until a list with items comes back.
    /// </summary>
    public class TournamentViewModel : MasterViewModel
    {
        public Command LoadItemsCommand { get; set; }
        /// <summary>
        /// Get-only and never replaced, so bindings keep the same collection across reloads.
        /// </summary>
        public ObservableCollection<Tournament> ListTournaments { get; } = new ObservableCollection<Tournament>();

        ContentPage Context;

        public TournamentViewModel(ContentPage context)
        {
            Context = context;
            Data = true;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            // A load that is already running makes this call return at once.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                ServiceConnect<List<Tournament>> service = new ServiceConnect<List<Tournament>>();
                var list = await service.RefreshDataAsync("api/Tournament/GetTournaments", "", true);
                ListTournaments.Clear();
                // A null reply is treated as an empty list.
                foreach (var tournament in list ?? new List<Tournament>())
                {
                    // A tournament without an image gets a null ImageSource.
                    tournament.ImageSource = string.IsNullOrEmpty(tournament.Image) ? null : FileProvider.ImageFromBase64(tournament.Image);
                    ListTournaments.Add(tournament);
                }
                Data = ListTournaments.Count == 0;
                // The page must hold a Label with the name "lblEmpty" for this text to be set.
                if (ListTournaments.Count == 0)
                    Context.FindByName<Label>("lblEmpty").Text = ResourceManagerHelper.GetTranslation("General_NoData");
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
