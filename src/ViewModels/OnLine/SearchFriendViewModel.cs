/*
 * Searches users by name on the server and opens a profile on tap. SearchCommand stores the
 * entered text in UserName and runs the load. The load sends that text trimmed and URL-escaped,
 * then replaces the list with the reply.
 */
using Evvilio.Models;
using Evvilio.Services;
using Evvilio.Views.Online;

namespace Evvilio.ViewModels.Online
{
    /// <summary>
    /// Backs the user search: the users whose name holds the text (api/User/SearchUser); a tap opens the profile.
    /// </summary>
    public class SearchFriendViewModel : BaseViewModel<User>
    {
        public Command LoadItemsCommand { get; set; }
        public Command SearchCommand { get; set; }
        public Command TapCommand { get; set; }

        /// <summary>
        /// Starts empty, so a load does nothing until a search text is set.
        /// </summary>
        string userName = string.Empty;
        public string UserName { get => userName; set => SetProperty(ref userName, value); }

        ContentPage Context;

        public SearchFriendViewModel(ContentPage context)
        {
            Context = context;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            SearchCommand = new Command<string>(async (string text) => { UserName = text; await ExecuteLoadItemsCommand(); });
            TapCommand = new Command<string>(async (string id) => await Context.Navigation.PushAsync(new UserPage(id, false)));
        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            // Blank or whitespace-only text, or a load already in progress, returns without
            // touching the list.
            if (IsBusy || string.IsNullOrWhiteSpace(UserName))
                return;

            IsBusy = true;

            try
            {
                ServiceConnect<List<User>> service = new ServiceConnect<List<User>>();
                // Example: " Ana Li " is trimmed to "Ana Li" and sent as userName=Ana%20Li.
                var list = await service.RefreshDataAsync($"api/User/SearchUser?userName={Uri.EscapeDataString(UserName.Trim())}", "", true);
                ListData.Clear();
                // A null reply clears the list instead of keeping the old results.
                foreach (var user in list ?? new List<User>())
                    ListData.Add(user);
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
