/*
 * Backs a profile page that shows either the logged-in user or another user, chosen by the
 * constructor's myProfile flag and USERID. The constructor binds commands to async handlers, sets
 * up the page's navigation bar, and shows or hides named layouts and toolbar items on the page it
 * is given. ExecuteLoadItemsCommand then fills the bound properties. Name, birthday and picture
 * come from the session for your own profile, or from the server for another user's. Points,
 * tracks, friend comparisons and global position are then fetched by USERID. Friend, picture,
 * session and account actions post to the server, confirm through popups and notify other pages
 * with MessagingCenter messages.
 */
using System;
using System.Collections.Generic;
using Evvilio.Helper;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evvilio.Models;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views.NavigationBar;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using SyneDex.Entities;
using Mopups.Services;
using Evvilio.Views;
using Evvilio.Views.Online;
using Microsoft.Maui.Graphics;
using Evvilio.Models.Database;

namespace Evvilio.ViewModels.Online
{
    /// <summary>
    /// View model for one profile page; it reaches into Context directly for named elements,
    /// toolbar items and navigation, so it only works with a page that provides them.
    /// </summary>
    public class UserProfileViewModel : MasterViewModel
    {
        /// <summary>
        /// Runs ExecuteLoadItemsCommand; the page is expected to invoke it to populate the bindings
        /// after construction.
        /// </summary>
        public Command LoadItemsCommand { get; set; }
        public Command TapChangePicture { get; set; }
        public Command TapChangeCarPicture { get; set; }
        public Command TapChangeDescription { get; set; }
        public Command TapChangePassword { get; set; }
        public Command TapChangeAddress { get; set; }
        public Command CloseSessionCommand { get; set; }
        public Command DeleteAccountCommand { get; set; }
        public Command VideoCommand { get; set; }
        public Command AddFriendCommand { get; set; }
        public Command DeleteFriendCommand { get; set; }
        public Command MyCommand { get; protected set; }

        string user_name = String.Empty;
        /// <summary>
        /// Filled from the global ranking endpoint on each load.
        /// </summary>
        decimal points = 0;
        /// <summary>
        /// True only after the last load returned at least one track; used to toggle the track
        /// list's visibility.
        /// </summary>
        bool hasListTracks = false;
        bool hasFriends = false;
        /// <summary>
        /// Placeholder shown until the server returns a non-zero position; a zero position leaves
        /// it as it is.
        /// </summary>
        string globalPosition = "-";
        DateTime birthDay;
        public string User_Name
        {
            get
            {
                return user_name;
            }

            set
            {
                SetProperty(ref user_name, value, nameof(User_Name));
            }
        }
        public decimal Points
        {
            get
            {
                return points;
            }

            set
            {
                SetProperty(ref points, value, nameof(Points));
            }
        }
        public bool HasListTracks
        {
            get
            {
                return hasListTracks;
            }

            set
            {
                SetProperty(ref hasListTracks, value, nameof(HasListTracks));
            }
        }
        public bool HasFriends
        {
            get
            {
                return hasFriends;
            }

            set
            {
                SetProperty(ref hasFriends, value, nameof(HasFriends));
            }
        }
        public string GlobalPosition
        {
            get
            {
                return globalPosition;
            }

            set
            {
                SetProperty(ref globalPosition, value, nameof(GlobalPosition));
            }
        }
        public DateTime Birthday
        {
            get
            {
                return birthDay;
            }

            set
            {
                SetProperty(ref birthDay, value, nameof(Birthday));
            }
        }

        string email = String.Empty;
        public string Email
        {
            get
            {
                return email;
            }

            set
            {
                SetProperty(ref email, value, nameof(Email));
            }
        }

        ImageSource image;
        public ImageSource Image
        {
            get
            {
                // A null backing field falls back to the bundled default picture. Loading sets
                // Image to null when the user has no stored picture, so the next read shows the
                // default.
                if (image == null)
                {
                    image = ImageSource.FromFile("ic_user_boy.png");
                }
                return image;
            }
            set
            {
                SetProperty(ref image, value, nameof(Image));
            }
        }
        /// <summary>
        /// Page this view model drives. Its named elements, toolbar, and navigation stack are used
        /// by the constructor and by the actions below.
        /// </summary>
        public ContentPage Context;
        ObservableCollection<Track_Ranking> listTracks;
        public ObservableCollection<Track_Ranking> ListTracks
        {
            get
            {
                return listTracks;
            }
            set
            {
                SetProperty(ref listTracks, value, nameof(ListTracks));
            }
        }

        ObservableCollection<Friend_Comparative> listFriends;
        public ObservableCollection<Friend_Comparative> ListFriends
        {
            get
            {
                return listFriends;
            }
            set
            {
                SetProperty(ref listFriends, value, nameof(ListFriends));
            }
        }

        ObservableCollection<Models.Car> listCars;
        public ObservableCollection<Models.Car> ListCars
        {
            get
            {
                return listCars;
            }
            set
            {
                SetProperty(ref listCars, value, nameof(ListCars));
            }
        }

        /// <summary>
        /// User whose data is loaded. Every load query and both friend requests are sent with this
        /// id.
        /// </summary>
        public string USERID;
        /// <summary>
        /// True when the page shows the logged-in user. Picture changes and session settings depend
        /// on it, and it also decides whether name and picture come from the session or the server.
        /// </summary>
        public bool MyProfile = false;

        private void ListTracks_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ListTracks));
        }
        private void ListCars_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ListCars));
        }
        private void ListFriends_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ListFriends));
        }
        /// <summary>
        /// Replaces both lists with fresh empty collections so that a repeated load does not append
        /// onto the previous results. ListCars is not reset here.
        /// </summary>
        public void Init()
        {
            ListTracks = new ObservableCollection<Track_Ranking>();
            ListFriends = new ObservableCollection<Friend_Comparative>();
        }

        /// <summary>
        /// v must contain a CustomNavigationBar named CustomNavigation and the stacks
        /// sessionSettings and deleteStack. FindByName returns null otherwise, and the calls on the
        /// result would throw.
        /// </summary>
        public UserProfileViewModel(ContentPage v, string USERID, bool myProfile = true)
        {
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            TapChangePicture = new Command(async () => await ChangePicture());
            TapChangeDescription = new Command(async () => await ChangeDescription());
            TapChangePassword = new Command(async () => await ChangePassword());
            TapChangeAddress = new Command(async () => await ChangeAddress());
            CloseSessionCommand = new Command(async () => await CloseSession());
            DeleteAccountCommand = new Command(async () => await _DeleteAccountCommand());

            // Parameterised commands take their id from the CommandParameter of the bound element,
            // for example the tapped track or friend.
            VideoCommand = new Command<int>(async (int id) => await _VideoCommand(id));
            AddFriendCommand = new Command<string>(async (string id) => await _AddFriendCommand(id));
            DeleteFriendCommand = new Command<string>(async (string id) => await _DeleteFriendCommand(id));

            Context = v;
            this.USERID = USERID;
            this.MyProfile = myProfile;

            var bar = Context.FindByName<CustomNavigationBar>("CustomNavigation");
            ObservableCollection<NavigationBarCommand> listcommands = new ObservableCollection<NavigationBarCommand>();
            // The bar gets a translated title and an empty command list, so it carries no extra
            // actions of its own.
            bar.Initialize(true, ResourceManagerHelper.GetTranslation("UserPage_0"), listcommands, Color.FromHex("#C13635"));
            

            // Your own profile shows the session settings and the account's deletion. Someone else's
            // profile gets a single toolbar action, and only while online.
            if (myProfile)
            {
                Context.FindByName<StackLayout>("sessionSettings").IsVisible = true;
            }
            else {
                Context.FindByName<StackLayout>("deleteStack").IsVisible = false;
                if (SessionData.IsOnline)
                {
                    // Friendship is decided from the session's cached FriendList, not from the
                    // server. A matching FriendID gives the delete action and anything else gives
                    // the add action.
                    if (SessionData.FriendList.Where(d => d.FriendID == this.USERID).Count() > 0)
                    {
                        //MY FRIEND
                        Context.ToolbarItems.Add(new ToolbarItem { Text = "Borrar amigo", Command = DeleteFriendCommand });
                    }
                    else {
                        //ADD FRIEND
                        Context.ToolbarItems.Add(new ToolbarItem { Text = "Añadir amigo", Command = AddFriendCommand });
                    }
                }
                
            }

            MessagingCenter.Subscribe<string[]>(this, "UPDATEUSERDESCRIPTION", (sender) =>
            {
            });
        }


        protected async override Task ExecuteLoadItemsCommand()
        {
            // Guards against overlapping loads. A second trigger while a load is running returns
            // at once instead of filling the lists twice.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                Init();
                if (MyProfile)
                {
                    User_Name = SessionData.Logged_User.UserName;
                    Birthday = SessionData.Logged_User.Birthday;
                    // An empty stored image becomes null, which the Image getter turns into the
                    // default picture.
                    Image = String.IsNullOrEmpty(SessionData.Logged_User.Image) ? null : FileProvider.ImageFromBase64(SessionData.Logged_User.Image);
                }
                else {
                    ServiceConnect<User> service = new ServiceConnect<User>();
                    // If the server returns null, User_Name and Image keep whatever values they
                    // already had.
                    var model = await service.RefreshDataAsync($"api/Profile/GetOtherUser?USERID={USERID}", "", true);

                    if (model != null)
                    {
                        User_Name = model.UserName;
                        Image = String.IsNullOrEmpty(model.Image) ? null : FileProvider.ImageFromBase64(model.Image);
                    }
                }

                ServiceConnect<decimal> service2 = new ServiceConnect<decimal>();
                var model2 = await service2.RefreshDataAsync($"api/Track/GetGlobalRanking?USERID={USERID}", "", true);
                Points = model2;

                // Reset before the fetch so an empty result hides the list. For example, 3
                // returned tracks set it to true three times and add 3 rows, while 0 tracks leave
                // it false.
                HasListTracks = false;
                ServiceConnect<List<Track_Ranking>> service3 = new ServiceConnect<List<Track_Ranking>>();
                var model3 = await service3.RefreshDataAsync($"api/Track/GetProfileTracks?USERID={USERID}", "", true);
                foreach (var add in model3)
                {
                    HasListTracks = true;
                    ListTracks.Add(add);
                }


                // Same pattern as the tracks: the flag turns true only if at least one comparison
                // row is added.
                HasFriends = false;
                ServiceConnect<List<Friend_Comparative>> serviceFRIENDS = new ServiceConnect<List<Friend_Comparative>>();
                var modelFRIENDS = await serviceFRIENDS.RefreshDataAsync($"api/Track/GetFriend_Comparative?USERID={USERID}", "", true);
                foreach (var add in modelFRIENDS)
                {
                    HasFriends = true;
                    ListFriends.Add(add);
                }

                ServiceConnect<int> serviceUserGlobalPosition = new ServiceConnect<int>();

                int UserGlobalPosition = await serviceUserGlobalPosition.RefreshDataAsync($"api/Track/GetUserGlobalRanking?USERID={USERID}", "", true);
                // Zero is treated as "no ranking", so GlobalPosition keeps "-" or the value from
                // an earlier load.
                if (UserGlobalPosition != 0)
                {
                    GlobalPosition = UserGlobalPosition.ToString();
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Runs even when a request throws, so a failed load does not block every later
                // load.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Asks the server for the video of track ID and opens the player only when a non-null
        /// string comes back. Any exception ends the command with no message to the user.
        /// </summary>
        public async Task _VideoCommand(int ID)
        {
            try
            {
                ServiceConnect<string> service = new ServiceConnect<string>();
                var model = await service.RefreshDataAsync($"api/Track/GetVideo?id={ID}", "", true);
                if (model != null)
                {
                    await Context.Navigation.PushAsync(new VideoPlayerPage(model), true);
                }
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// The request carries this profile's USERID. On success, ADD_FRIEND is broadcast with that
        /// id so subscribers can record the pending friend.
        /// </summary>
        public async Task _AddFriendCommand(string FRIENDID)
        {
            try
            {
                AddNewFriendRequest request = new AddNewFriendRequest();
                request.USERID = this.USERID;

                ServiceConnect<bool> service = new ServiceConnect<bool>();
                if (await service.PostDataAsync("api/User/AddFriendRequest", JsonConvert.SerializeObject(request), true))
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage("Éxito", "Se envió la petición de amistad", false), false);
                    // Sent only after the server confirms, so listeners never see a request that
                    // failed to post.
                    MessagingCenter.Send<Friend>(new Friend() { FriendID = this.USERID }, "ADD_FRIEND");
                }
                else
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage("Error", "Ocurrió un error al enviar la petición", false), false);
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Shows a confirmation popup and waits on PopupClosedTask for the user's choice. Nothing
        /// is sent unless the result is true.
        /// </summary>
        public async Task _DeleteFriendCommand(string FRIENDID)
        {
            try
            {
                CustomDialogPage popup = new CustomDialogPage("Eliminar", "Se eliminará a tu lista de amigos", true);
                await MopupService.Instance.PushAsync(popup);
                bool result = await popup.PopupClosedTask;

                if (result)
                {
                    AddNewFriendRequest request = new AddNewFriendRequest();
                    request.USERID = this.USERID;

                    ServiceConnect<bool> service = new ServiceConnect<bool>();
                    if (await service.PostDataAsync("api/User/DeleteFriend", JsonConvert.SerializeObject(request), true))
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage("Éxito", "Se borró el usuario de amigos", false), false);
                        // After a successful delete, FRIEND_REFRESH lets other pages reload their
                        // lists, and the profile page is then popped, since it no longer belongs
                        // to a friend.
                        MessagingCenter.Send<Friend>(new Friend(), "FRIEND_REFRESH");
                        Context.Navigation.PopAsync(true);
                    }
                    else
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage("Error", "Ocurrió un error al enviar la petición", false), false);
                    }
                }

            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Only acts on your own profile. Without media permission it asks once and returns
        /// silently if the user refuses.
        /// </summary>
        async Task ChangePicture()
        {
            if (MyProfile)
            {
                try
                {
                    if (!await HardwarePermissionProvider.CheckPermissionMedia())
                    {
                        var resultAgg = await HardwarePermissionProvider.SetMediaPermission();
                        if (resultAgg == false)
                        {

                            return;
                        }
                    }
                    var stream = await new MediaService().GetMediaFromFolder();

                    if (stream != null)
                    {
                        // The whole stream is copied into a byte array for the preview. The lambda
                        // makes a new MemoryStream over that array each time the ImageSource asks,
                        // so the preview can be read more than once.
                        byte[] byteArray = new byte[stream.Length];
                        await stream.ReadAsync(byteArray, 0, Convert.ToInt32(stream.Length));
                        Image = ImageSource.FromStream(() => { return new MemoryStream(byteArray); });

                        ServiceConnect<bool> service = new ServiceConnect<bool>();
                        string imageBase64 = Convert.ToBase64String(FileProvider.ReadToEnd(stream));
                        // Builds a one-field JSON object whose key and value use single quotes,
                        // and posts it as the new profile image in Base64.
                        string jsonPost = string.Format("'image':'{0}'",
                            imageBase64);
                        var jsonPosted = "{" + jsonPost + "}";
                        var responsePost = await service.PostDataAsync("/api/Profile/UpdateUserImage", jsonPosted, true);

                        // Only a confirmed upload updates the local copies: the stored user row,
                        // SessionData (read by the next load), and the UPDATEUSERIMAGE broadcast
                        // for other pages.
                        if (responsePost)
                        {
                            try
                            {
                                var userDBO = new UserDBController();
                                var resultUser = await userDBO.Get();

                                resultUser.Image = imageBase64;
                                await userDBO.Update(resultUser);

                                SessionData.Logged_User.Image = imageBase64;
                                MessagingCenter.Send<string[]>(new string[] { "" }, "UPDATEUSERIMAGE");
                            }
                            catch (Exception ex)
                            {
                            }

                        }


                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        async Task ChangeDescription()
        {
        }
        /// <summary>
        /// Opens the password page on the same navigation stack as this profile.
        /// </summary>
        async Task ChangePassword()
        {
            await Context.Navigation.PushAsync(new ChangePasswordPage());
        }
        async Task ChangeAddress()
        {
        }

        /// <summary>
        /// After the user confirms, the session is cleared, then every locally stored user row is
        /// deleted, then the secure-storage entry keyed by nameof(UserDB.pwdhass) is removed.
        /// </summary>
        async Task CloseSession()
        {
            CustomDialogPage popup = new CustomDialogPage("Cerrar Sesión", "¿Está seguro de cerrar la sesión?", true);
            await MopupService.Instance.PushAsync(popup);
            bool result = await popup.PopupClosedTask;

            if (result)
            {
                SessionData.CloseSession();

                var dbo = new UserDBController();
                await dbo.DeleteAll();
                SecureStorage.Default.Remove(nameof(UserDB.pwdhass));

                // ONLINE_DISCONNECTED tells subscribed pages to switch to their offline state
                // before this page leaves.
                MessagingCenter.Send<Friend>(new Friend(), "ONLINE_DISCONNECTED");

                // Two pops remove this page and the page beneath it. The stack must hold at least
                // two pages above the root.
                await Context.Navigation.PopAsync(true);
                await Context.Navigation.PopAsync(true);
            }
        }

        /// <summary>
        /// Same cleanup and navigation as CloseSession, but only after the user confirms and the
        /// server answers true to the Desactivate post. A false answer leaves the session and local
        /// data untouched.
        /// </summary>
        async Task _DeleteAccountCommand()
        {
            try
            {
                CustomDialogPage popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("CarPage_DeleteDescription"), ResourceManagerHelper.GetTranslation("UserPage_16"), true);
                await MopupService.Instance.PushAsync(popup);
                bool result = await popup.PopupClosedTask;

                if (result)
                {
                    try
                    {
                        ServiceConnect<bool> service = new ServiceConnect<bool>();
                        if (await service.PostDataAsync($"api/Profile/Desactivate", "", true))
                        {
                            SessionData.CloseSession();

                            var dbo = new UserDBController();
                            await dbo.DeleteAll();
                            SecureStorage.Default.Remove(nameof(UserDB.pwdhass));
                            MessagingCenter.Send<Friend>(new Friend(), "ONLINE_DISCONNECTED");
                            await Context.Navigation.PopAsync(true);
                            await Context.Navigation.PopAsync(true);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Signature fits an EventHandler of bool so it can be attached to a popup event. Popups
        /// are removed on a background task that is not awaited, so the method returns before they
        /// are gone.
        /// </summary>
        public void ClosePopup(object sender, bool e)
        {
            Task.Run(async () =>
            {
                await MopupService.Instance.PopAllAsync();
            });
        }

    }
}
