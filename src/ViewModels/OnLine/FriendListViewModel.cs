/*
 * Loads the signed-in user's friends and pending requests from the server and shares them with
 * other pages. The load command, a "FRIEND_REFRESH" message and an answered request all end in the
 * same guarded reload. After each reload, non-request entries replace SessionData.FriendList. When
 * the number of requests differs from SessionData.FriendRequest, the new count is stored and
 * "FRIENDREQUEST_RECEIVED" is sent. Opening a profile first closes the popup, then pushes UserPage
 * on the parent page's navigation.
 */
using Mopups.Pages;
using Mopups.Services;
using Newtonsoft.Json;
using Evvilio.Models;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views.Online;
using SyneDex.Entities;

namespace Evvilio.ViewModels.Online
{
    /// <summary>
    /// Backs the friend list popup: friends and pending requests (Type 0) from api/User/GetFriendList, kept in
    /// SessionData for the profiles and the badge. Data is true while the list has items.
    /// </summary>
    public class FriendListViewModel : BaseViewModel<Friend>
    {
        public Command LoadItemsCommand { get; set; }
        public Command OpenUserProfileCommand { get; set; }
        public Command AcceptRequestCommand { get; set; }
        public Command RejectRequestCommand { get; set; }

        ContentPage Parent;
        PopupPage Popup;

        public FriendListViewModel(ContentPage parent, PopupPage popup)
        {
            Parent = parent;
            Popup = popup;
            // Data stays false until a load returns items.
            Data = false;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            OpenUserProfileCommand = new Command<string>(async (string id) => await _OpenUserProfileCommand(id));
            AcceptRequestCommand = new Command<string>(async (string id) => await Answer("api/User/AcceptFriendRequest", id));
            RejectRequestCommand = new Command<string>(async (string id) => await Answer("api/User/RejectFriendRequest", id));

            MessagingCenter.Subscribe<Friend>(this, "FRIEND_REFRESH", async (sender) => await UpdateFriendList());
        }

        /// <summary>
        /// Public entry to the same guarded load, used by the message handler and by Answer.
        /// </summary>
        public Task UpdateFriendList() => ExecuteLoadItemsCommand();

        protected override async Task ExecuteLoadItemsCommand()
        {
            // A call made while a load is running is dropped, not queued.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                ServiceConnect<List<Friend>> service = new ServiceConnect<List<Friend>>();
                var list = await service.RefreshDataAsync("api/User/GetFriendList", "", true);
                // A null reply leaves the list, Data and SessionData as they were; finally still
                // clears IsBusy.
                if (list == null)
                    return;

                ListData.Clear();
                foreach (var friend in list)
                {
                    // An entry without an image gets a null ImageSource, not a placeholder.
                    friend.ImageSource = string.IsNullOrEmpty(friend.Image) ? null : FileProvider.ImageFromBase64(friend.Image);
                    ListData.Add(friend);
                }
                Data = ListData.Count > 0;

                SessionData.FriendList = list.Where(f => !f.IsRequest).ToList();
                int requests = list.Count(f => f.IsRequest);
                // Example: with 2 requests stored and 3 returned, the count becomes 3 and the
                // message is sent once; if 3 come back again, nothing is sent.
                if (requests != SessionData.FriendRequest)
                {
                    SessionData.FriendRequest = requests;
                    MessagingCenter.Send(new Friend(), "FRIENDREQUEST_RECEIVED");
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                IsBusy = false;
            }
        }

        async Task _OpenUserProfileCommand(string id)
        {
            // The topmost popup is closed before the profile is pushed on the parent page's stack.
            await MopupService.Instance.PopAsync();
            await Parent.Navigation.PushAsync(new UserPage(id, false));
        }

        /// <summary>Accepts or rejects the request of the user id, then reloads the list.</summary>
        async Task Answer(string path, string id)
        {
            try
            {
                ServiceConnect<bool> service = new ServiceConnect<bool>();
                // The id goes in a JSON body as USERID, and the list reloads only when the server
                // answers true.
                if (await service.PostDataAsync(path, JsonConvert.SerializeObject(new AddNewFriendRequest { USERID = id }), true))
                    await UpdateFriendList();
            }
            catch (Exception ex)
            {
            }
        }
    }
}
