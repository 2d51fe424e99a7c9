/*
 * Acts as the view model for the main menu page: it keeps the Bluetooth status label, the
 * friend-request badge, the online flag and the club-member flag in step with app-wide events, and
 * routes menu taps to the matching page or popup. The constructor wires Bluetooth events, page
 * Appearing and Disappearing handlers and MessagingCenter subscriptions, so the instance must be
 * built with the page that holds the named controls. Loading runs LoadData (local purchase record,
 * saved-account login, store subscription check, hub setup), then starts Bluetooth and reconnects
 * to the first saved circuit. The pushedMenu flag is shared by the menu handler, ConnectedControl
 * and the page events.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Mopups.Pages;
using Mopups.Services;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using EvneTix.Providers;
using Evvilio.Clases;
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.Online;
using Syncfusion.Maui.TabView;
using SyneDex.Entities;
using System.Net.Http.Headers;


namespace Evvilio.ViewModels
{
    public class MainPageViewModel : BaseViewModel<Evvilio.Models.Race>
    {
        #region Popup ControlVariables
        /// <summary>
        /// Built once with the view model and pushed again each time the settings entry is chosen,
        /// so that page keeps its state between visits.
        /// </summary>
        SettingsPage settingsPage = new SettingsPage();

        /// <summary>
        /// Reused in the same way as settingsPage each time the cars entry is chosen.
        /// </summary>
        CarsPage carsPage = new CarsPage();

        public bool isOnline;
        /// <summary>
        /// The getter recomputes isOnline from SessionData.Token on every read, so a value written
        /// through the setter is replaced on the next read: an empty or null token reads as false
        /// and any non-empty token reads as true.
        /// </summary>
        public bool IsOnline
        {
            get
            {
                if (!string.IsNullOrEmpty(Evvilio.Models.SessionData.Token))
                    isOnline = true;
                else
                    isOnline = false;
                return isOnline;
            }
            set
            {
                SetProperty(ref isOnline, value);
            }
        }
        #endregion

        int badgeFriendRequest;
        /// <summary>
        /// Counter shown on the social button; the friend refresh and request-received messages
        /// copy it from SessionData.FriendRequest, and opening the friends popup sets it back to
        /// zero.
        /// </summary>
        public int BadgeFriendRequest
        {
            get
            {
                return badgeFriendRequest;
            }
            set
            {
                SetProperty(ref badgeFriendRequest, value);
            }
        }

        bool paddockclubmember;
        /// <summary>
        /// Set to true by a paddockpass record in the local store, by a subscribed profile, or by
        /// the purchase message, and replaced in LoadData by PurchaseService.online after the store
        /// check.
        /// </summary>
        public bool PaddockClubMember
        {
            get
            {
                return paddockclubmember;
            }

            set
            {
                SetProperty(ref paddockclubmember, value);
            }
        }

        public Command LoadItemsCommand { get; set; }         
        public Command ModeSelectCommand { get; set; }
        public Command MenuCommand { get; set; }
        public Command OpenSocialCommand { get; set; }
        public Command SearchCommand { get; set; }
        public Command OpenProfileCommand { get; set; }
        public System.Windows.Input.ICommand ShowQuickTourCommand { get; }

        /// <summary>
        /// Label whose text shows the Bluetooth connection state; the constructor and both
        /// connection handlers write to it.
        /// </summary>
        private Microsoft.Maui.Controls.Label btnConectar;

        bool hasBeenShownAlert;

        bool isTutorial;

        /// <summary>
        /// Page this view model belongs to; named controls are looked up on it, and its Navigation
        /// stack receives the pushed pages.
        /// </summary>
        ContentPage Context;

        SfTabView TabViewMenu;

        /// <summary>
        /// A single friends popup instance, built from the page, shown by the social command and
        /// refreshed when the user goes online.
        /// </summary>
        FriendListPage FriendListPage;

        public MainPageViewModel(ContentPage context)
        {
            // Ocultar el menú lateral
            if (Microsoft.Maui.Controls.Shell.Current != null)
                Microsoft.Maui.Controls.Shell.Current.FlyoutIsPresented = false;

            Context = context;
            FriendListPage = new FriendListPage(context);

            // The tab view has to exist in the page under this name, because menu entries 25 and
            // 26 set its SelectedIndex directly.
            TabViewMenu = Context.FindByName<SfTabView>("tabViewMenu");

            Data = false;

            // Each command wraps an async method in a lambda, so an exception not caught inside
            // that method escapes the command instead of going back to the caller.
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            ModeSelectCommand = new Command<string>(async (string mode) => await _ModeSelectCommand(mode));
            MenuCommand = new Command(async () => await _MenuCommand());
            OpenSocialCommand = new Command(async () => await _OpenSocialCommand());
            SearchCommand = new Command(async () => await OnSearch());
            OpenProfileCommand = new Command(async () => await _OpenProfileCommand());

            ConfigController configController = new ConfigController();

            // The stored configuration is read synchronously here; a configuration not yet marked
            // as first-time configured sets isTutorial, which Context_Appearing clears each time
            // the page appears.
            if (!configController.Get().Result.FirstTimeConfigured)
            {
                isTutorial = true;
            }

            // Must be found before the Bluetooth events are wired below, because the connection
            // handlers and the initial text write to this label.
            btnConectar = Context.FindByName<Label>("btnConectar");

            // BluetoothManager events are static, so these handlers keep the view model subscribed
            // for as long as the manager raises them.
            BluetoothManager.OnConnected += this.OnConnectedEvent;
            BluetoothManager.OnDisconnected += this.OnDisconnectedEvent;
            BluetoothManager.OnVersionUpdated += OnVersionUpdatedEvent;
            BluetoothManager.OnVersionUpdated += OnVersionUpdatedEvent;

            // Appearing and Disappearing both clear pushedMenu, which lets the menu take a new tap
            // after a pushed page returns or the page is left.
            Context.Appearing += Context_Appearing;
            Context.Disappearing += Context_DisAppearing;


            // The connection events only report changes, so the label is set here from the state
            // at construction time.
            if (BluetoothManager.connected)
            {
                btnConectar.Text = ResourceManagerHelper.GetTranslation("MainPage_Connected");
            }
            else
            {
                btnConectar.Text = ResourceManagerHelper.GetTranslation("MainPage_Disconnected");
            }

            // Both the refresh message and the request-received message copy the session's
            // pending-request count into the badge; the Friend sender is ignored.
            MessagingCenter.Subscribe<Friend>(this, "FRIEND_REFRESH", async (sender) =>
            {
                BadgeFriendRequest = Evvilio.Models.SessionData.FriendRequest;
            });

            // Sends the friend request for sender.FriendID through the hub on the main thread; the
            // task is not awaited, so a failed send does not reach this handler.
            MessagingCenter.Subscribe<Friend>(this, "ADD_FRIEND", (sender) =>
            {
                Microsoft.Maui.Controls.Device.InvokeOnMainThreadAsync(async () =>
                {
                    await HubConnectionProvider.Send("SendFriendRequest", sender.FriendID);
                });
            });

            MessagingCenter.Subscribe<Friend>(this, "FRIENDREQUEST_RECEIVED", async (sender) =>
            {
                BadgeFriendRequest = Evvilio.Models.SessionData.FriendRequest;
            });

            // Published by LoadData after a successful saved-account login; it marks the user
            // online, opens the hub connection and then reloads the friend list, in that order.
            MessagingCenter.Subscribe<Friend>(this, "ONLINE_CONNECTED", (sender) =>
            {
                IsOnline = true;

                Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await HubConnectionProvider.Connect();
                    await FriendListPage.UpdateFriendList();
                });
            });

            // Marks the user offline and closes the hub connection; the friend list is left as it
            // was.
            MessagingCenter.Subscribe<Friend>(this, "ONLINE_DISCONNECTED", (sender) =>
            {
                IsOnline = false;

                Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await HubConnectionProvider.Disconnect();
                });
            });

            MessagingCenter.Subscribe<PurchasePage>(this, "PURCHASE_PADDOCK", async (sender) =>
            {
                PaddockClubMember = true;
            });

            // Shows the music popup with the current Music title and name on the main thread; the
            // string sent with the message is not used.
            MessagingCenter.Subscribe<string>(this, "CHANGEMUSIC", async (sender) =>
            {
                Device.BeginInvokeOnMainThread(() => MopupService.Instance.PushAsync(new PopUpMusicPage(Music.Title, Music.Name, true, true)));
            });
        }

        private void HubConnection_Received(string obj)
        {
        }

        /// <summary>
        /// Wraps the friend-list reload so that any exception it throws is swallowed and callers
        /// get a completed task.
        /// </summary>
        public async Task UpdateGetFriendList()
        {
            try
            {
                await FriendListPage.UpdateFriendList();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Raised by BluetoothManager on a thread that may not be the UI thread, so the label
        /// change is posted to the main thread.
        /// </summary>
        private async void OnConnectedEvent(object sender, string value)
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                btnConectar.Text = ResourceManagerHelper.GetTranslation("MainPage_Connected");
            });
        }

        private async void OnDisconnectedEvent(object sender, bool value)
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                btnConectar.Text = ResourceManagerHelper.GetTranslation("MainPage_Disconnected");                
            });
        }

        /// <summary>
        /// A false value shows an error dialog on the main thread; a true value does nothing.
        /// </summary>
        private async void OnVersionUpdatedEvent(object sender, bool value)
        {
            if (!value)
            {
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("MainPageViewModel.cs_4"), false, true));
                });
            }
        }

        /// <summary>
        /// Restarts the intro video each time the page returns, since Context_DisAppearing pauses
        /// it.
        /// </summary>
        private async void Context_Appearing(object sender, EventArgs e)
        {
            // Rehacer la reproduccion de la intro si la lleva (segundo plano)
            Context.FindByName<MediaElement>("videoIntro").Play();
            // Reopens the menu after a pushed page is popped back to this one.
            pushedMenu = false;

            isTutorial = false;
            // Published on every appearance, so the request to hide the system navigation bar is
            // made again after each return to the page.
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");
        }

        private async void Context_DisAppearing(object sender, EventArgs e)
        {
            Context.FindByName<MediaElement>("videoIntro").Pause();

            pushedMenu = false;
        }
        /// <summary>
        /// In analog mode this returns before LoadData too, so no login, purchase check or hub
        /// setup happens. Otherwise data loads first, then the Bluetooth service starts, then it
        /// connects to the first saved circuit when the list is not empty. Any exception, including
        /// a GUID string that new Guid cannot parse, ends the load silently.
        /// </summary>
        protected async override Task ExecuteLoadItemsCommand()
        {
            try
            {
                if (GlobalSettings.isAnalogic == true)//Si esta en modo Analogico no hace falta conectar el bluetooth
                {
                    return;
                }                    
              
                await LoadData();
                await BluetoothManager.Start();
                // Comprobar si vamos conectados al circuito original y no ha tenido que iniciar el servicio
                List<CircuitDB> lista = await new CircuitController().GetList();
                if (lista.Count != 0)
                    await BluetoothManager.Connect(new Guid(lista[0].GUID));
            }
            catch (Exception ex)
            {
                // Cualquier error de conexión o algo
            }
        }

        private async void OnPlayerDisconnectEventHandler(object sender, string value)
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
            {
                
            });
        }

        private async void OnPremiumPassEventHandler(object sender, bool value)
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
            {
                
            });
        }

        readonly IPopupService popupService;

        /// <summary>
        /// Pops the top page from the Shell navigation stack.
        /// </summary>
        public async Task _MenuCommand()
        {
            
                await Shell.Current.Navigation.PopAsync();
        }

        /// <summary>
        /// Clears both the visible badge and the session counter before showing the popup, so later
        /// refresh messages start from zero until new requests arrive.
        /// </summary>
        public async Task _OpenSocialCommand()
        {
            BadgeFriendRequest = 0;

            Evvilio.Models.SessionData.FriendRequest = 0;

            await MopupService.Instance.PushAsync(FriendListPage);
        }
        /// <summary>
        /// Opens the profile page for the logged-in user's ID; Logged_User is set by CheckLogin.
        /// </summary>
        public async Task _OpenProfileCommand()
        {
            await Context.Navigation.PushAsync(new UserPage(Evvilio.Models.SessionData.Logged_User.ID, true));
        }

        async Task OnSearch()
        {
            await Context.Navigation.PushAsync(new SearchFriendPage());
        }

        bool pushedMenu = false;
        /// <summary>
        /// pushedMenu blocks a second tap from pushing another page while one is already open or
        /// opening; any branch that does not navigate away has to clear it again, or the menu stays
        /// locked until the page next appears or disappears. The mode is the menu entry's number as
        /// a string, and a value without a case does nothing but leaves the flag set.
        /// </summary>
        private async Task _ModeSelectCommand(string mode)
        {
            if (pushedMenu == true)
                return;
            pushedMenu = true;

            switch (mode)
            {
                // Laps race: a configuration saved under key 0 is deserialized from its JSON; when
                // none exists the defaults are laps mode, 10 minutes, not special, with fuel,
                // spoiler and tyres turned on.
                case "0":
                    if (ConnectedControl())
                    {
                        Evvilio.Models.RaceConfig raceConfig = new Evvilio.Models.RaceConfig();
                        RaceConfigController raceConfigController = new RaceConfigController();
                        RaceConfigDB raceConfigDB = await raceConfigController.Get(0);
                        if (raceConfigDB != null)
                        {
                            raceConfig = JsonConvert.DeserializeObject<Evvilio.Models.RaceConfig>(raceConfigDB.Config);
                        }
                        else
                        {
                            raceConfig.RaceMode = Evvilio.Models.Race.RaceMode.Laps;
                            raceConfig.Minutes = 10;
                            raceConfig.isSpecial = false;
                            raceConfig.Gasoil = true;
                            raceConfig.Spoiler = true;
                            raceConfig.Tyres = true;
                        }
                        await Context.Navigation.PushAsync(new RaceConfigPage(raceConfig));
                    }
                    break;
                // Time race: same as case 0 with key 1, and defaults of time mode and 5 minutes.
                case "1":
                    if (ConnectedControl())
                    {
                        Evvilio.Models.RaceConfig raceConfig = new Evvilio.Models.RaceConfig();
                        RaceConfigController raceConfigController = new RaceConfigController();
                        RaceConfigDB raceConfigDB = await raceConfigController.Get(1);
                        if (raceConfigDB != null)
                        {
                            raceConfig = JsonConvert.DeserializeObject<Evvilio.Models.RaceConfig>(raceConfigDB.Config);
                        }
                        else
                        {
                            raceConfig.RaceMode = Evvilio.Models.Race.RaceMode.Time;
                            raceConfig.Minutes = 5;
                            raceConfig.isSpecial = false;
                            raceConfig.Gasoil = true;
                            raceConfig.Spoiler = true;
                            raceConfig.Tyres = true;
                        }
                        await Context.Navigation.PushAsync(new RaceConfigPage(raceConfig));
                    }
                    break;
                // Only checks the connection and frees the menu again; no page is opened.
                case "2":
                    if (ConnectedControl())
                    {
                        pushedMenu = false;
                    }
                    break;
                // Quick race from key 3; the defaults mark it special and turn off tyres, fuel,
                // DRS and spoiler, and no Minutes value is set.
                case "3":
                    if (ConnectedControl())
                    {
                        Evvilio.Models.RaceConfig raceConfig = new Evvilio.Models.RaceConfig();
                        RaceConfigController raceConfigController = new RaceConfigController();
                        RaceConfigDB raceConfigDB = await raceConfigController.Get(3);
                        if (raceConfigDB != null)
                        {
                            raceConfig = JsonConvert.DeserializeObject<Evvilio.Models.RaceConfig>(raceConfigDB.Config);
                        }
                        else
                        {
                            raceConfig.RaceMode = Evvilio.Models.Race.RaceMode.Quick;
                            raceConfig.isSpecial = true;
                            raceConfig.Tyres = false;
                            raceConfig.Gasoil = false;
                            raceConfig.Drs = false;
                            raceConfig.Spoiler = false;
                        }
                        await Context.Navigation.PushAsync(new RaceConfigPage(raceConfig));
                    }
                    break;
                case "4":
                    await Context.Navigation.PushAsync(new PurchasePage());
                    break;
                case "6":
                    await Context.Navigation.PushAsync(new CircuitsPage());
                    break;
                case "7":
                    // Requires a connection, then pushes the shared carsPage instance.
                    if (ConnectedControl())
                        await Context.Navigation.PushAsync(carsPage);
                    break;
                case "8":
                    await Context.Navigation.PushAsync(new DriversPage());
                    break;
                case "10":
                    await Context.Navigation.PushAsync(new ConnectionStatusPage());
                    break;
                case "11":
                    await Context.Navigation.PushAsync(new NewsPage());
                    break;
                case "12":
                    await Context.Navigation.PushAsync(new SXDriverPage());
                    break;
                case "13":
                    // Needs a connection; in analog mode ConnectedControl passes, and the inner
                    // check then frees the menu without opening the page.
                    if (ConnectedControl())
                    {
                        if (Evvilio.Clases.GlobalSettings.isAnalogic == true)
                        {
                            pushedMenu = false;
                            break;

                        }
                        await Context.Navigation.PushAsync(new MandosPage());
                    }
                    break;
                case "14":

                    await Context.Navigation.PushAsync(settingsPage);
                    break;
                case "15":
                    // In analog mode this entry does nothing. Otherwise it needs a connection and
                    // at least one synced car; with a count of zero it shows the no-cars dialog,
                    // frees the menu and returns.
                    if (Evvilio.Clases.GlobalSettings.isAnalogic == true)
                    {
                        pushedMenu = false;
                        break;

                    }
                    if (ConnectedControl())
                    {
                        CarController ct = new CarController();
                        List<Models.Car> listocars = await ct.GetSyncList();
                        if (listocars.Count <= 0)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"), ResourceManagerHelper.GetTranslation("General_NoCars"), false, true));
                            pushedMenu = false;
                            return;
                        }
                        await Context.Navigation.PushAsync(new CarTunningPage());
                    }
                    break;
                // Analog mode goes straight to the analog assignment page with no connection or
                // car check; otherwise it needs a connection and a non-empty synced car list, with
                // its own no-synced-cars message.
                case "16":
                    // Coches Asignacion
                    if (Evvilio.Clases.GlobalSettings.isAnalogic == true)
                    {
                        await Context.Navigation.PushAsync(new CarAssigmentAnalogicPage());
                    }
                    else
                    {
                        if (ConnectedControl())
                        {
                            CarController ct = new CarController();
                            List<Models.Car> listocars = await ct.GetSyncList();
                            if (listocars.Count <= 0)
                            {
                                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"), ResourceManagerHelper.GetTranslation("General_NoCarsSync"), false, true));
                                pushedMenu = false;
                                return;
                            }
                            await Context.Navigation.PushAsync(new CarAssigmentPage());
                        }
                    }
                    break;
                case "17":
                    // Same analog, connection and car checks as case 15; the phantoms page is then
                    // opened with the connected device ID as a string.
                    if (Evvilio.Clases.GlobalSettings.isAnalogic == true)
                    {
                        pushedMenu = false;
                        break;

                    }
                    if (ConnectedControl())
                    {
                        CarController ct = new CarController();
                        List<Models.Car> listocars = await ct.GetSyncList();
                        if (listocars.Count <= 0)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"), ResourceManagerHelper.GetTranslation("General_NoCars"), false, true));
                            pushedMenu = false;
                            return;
                        }

                        await Context.Navigation.PushAsync(new PhantomsPage(BluetoothManager.connectedID.Value.ToString()));

                    }
                    break;
                case "18":
                    // The flag is cleared before the support popup, because a popup leaves this
                    // page in place and raises no Disappearing event; a failure to show it is
                    // ignored.
                    pushedMenu = false;
                    try
                    {
                        await MopupService.Instance.PushAsync(new SupportRequestPage());
                    }
                    catch (Exception ex)
                    {

                    }
                    break;
                case "19":
                    // Yeelight
                    if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        pushedMenu = false;
                        MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"), ResourceManagerHelper.GetTranslation("MainPage_YeelightNotAvailable"), false, true));
                    }
                    else
                    {
                        await Context.Navigation.PushAsync(new YeelightPage());
                    }
                    break;
                case "20":
                    // Picks the analog or the digital driver page from the analog setting.
                    if (Evvilio.Clases.GlobalSettings.isAnalogic == true)
                    {
                        await Context.Navigation.PushAsync(new SXAnalogicPage());
                    }
                    else
                    {
                        await Context.Navigation.PushAsync(new SXDriverPage());
                    }
                    break;
                case "21":
                    await Context.Navigation.PushAsync(new LoginPage());
                    break;
                case "22":
                    await Context.Navigation.PushAsync(new TracksPage());
                    break;
                case "23":
                    // estadísticas online

                    await Context.Navigation.PushAsync(new OnlineStatisticsPage());
                    break;
                case "24":
                    // Season Pass
                    await Context.Navigation.PushAsync(new SeasonPassPage());
                    break;
                // Entries 25 and 26 switch the tab view to the second and first tab without
                // navigating, so they free the menu first.
                case "25":
                    pushedMenu = false;
                    TabViewMenu.SelectedIndex = 1;
                    break;
                case "26":
                    pushedMenu = false;
                    TabViewMenu.SelectedIndex = 0;
                    break;
                case "27":
                    // Statistics need PurchaseService.online; without it an error dialog is shown
                    // and the menu freed.
                    if (PurchaseService.online == false)
                    {
                        pushedMenu = false;
                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError"), ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), false, true));
                        break;
                    }
                    await Context.Navigation.PushAsync(new RaceStatisticsPage());                    
                    break;
                case "28":
                    // sortear
                    pushedMenu = false;                                       
                    await MopupService.Instance.PushAsync(new SorteoDialogPage());
                    
                    break;
                case "29":
                    // tournament
                    await Context.Navigation.PushAsync(new TournamentPage());
                    break;
                case "30":
                    // club
                    pushedMenu = false;
                    await Browser.OpenAsync("https://racing-club.example/content/13-club", BrowserLaunchMode.SystemPreferred);
                    break;
            }
            
        }

        // Si esta en modo analogico, no hace falta que revise la conexión
        private bool ConnectedControl()
        {
            // When not connected this also frees the menu and shows the not-connected dialog
            // without awaiting it, so the caller can simply skip its work on false.
            if (Evvilio.Clases.GlobalSettings.isAnalogic == false)
            {
                if (BluetoothManager.connected == false)
                {
                    pushedMenu = false;
                    MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorDescription"), false, true));
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// A second call while one is running returns at once without waiting for it. A paddockpass
        /// record in the local store turns on club membership even without a network. With internet
        /// access it tries the saved-account login, checks the store subscriptions, and then
        /// initializes the hub with the page.
        /// </summary>
        public async Task LoadData()
        {

            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                StoreController storeController = new StoreController();
                // A local purchase record is enough to turn on PurchaseService.online and
                // membership before any online check.
                if (await storeController.Get("paddockpass") != null)
                {
                    Evvilio.Services.PurchaseService.online = true;
                    PaddockClubMember = true;
                }

                // Everything below needs internet access; without it only the local store result
                // applies.
                if (Microsoft.Maui.Networking.Connectivity.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet)
                {
                    try
                    {
                        // Intentar login con la cuenta guardada
                        if (await CheckLogin())
                        {
                            if (Evvilio.Models.SessionData.IsSubscribed == true)
                            {
                                PaddockClubMember = true;
                            }

                            MessagingCenter.Send<Friend>(new Friend(), "ONLINE_CONNECTED");
                        }
                    }
                    catch (Exception ex)
                    {
                        //Algun Error con el Login      
                    }
                    try
                    {
                        // Both the monthly and the yearly subscription product IDs are checked;
                        // membership is then read back from PurchaseService.online, so the local
                        // record or a subscribed profile can keep it true.
                        await PurchaseService.WasItemPurchased(new string[] { "paddockpass", "paddockpassyear" }, ItemType.Subscription);
                        PaddockClubMember = Evvilio.Services.PurchaseService.online;
                        // Non-members are subscribed to the discount push topic and members taken
                        // off it, so the topic follows the membership result of this check.
                        if (!PaddockClubMember)
                        {
                            DependencyService.Get<Evvilio.Services.IFirebaseAnalyticsService>().SubscribeFCMToDiscount();
                        }
                        else
                        {
                            Microsoft.Maui.Controls.DependencyService.Get<Evvilio.Services.IFirebaseAnalyticsService>().UnSubscribeFCMToDiscount();
                        }
                    }
                    catch (Exception ex)
                    {
                        //Algun Error con la suscripcion a las compras
                    }

                    // Runs after the login and purchase steps, and only when internet access is
                    // available.
                    await HubConnectionProvider.Init(Context);
                }
            }
            catch (Exception ex)
            {
                
            }
            finally
            {
                // Clearing IsBusy here lets a later load run even after an exception.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns true only when a saved account exists, its stored credential decodes, the token
        /// request succeeds and the token is stored in the session. Missing account, empty
        /// credential, a non-success status or any exception gives false.
        /// </summary>
        private async Task<bool> CheckLogin()
        {
            try
            {
                UserDBController userDBController = new UserDBController();
                UserDB account = await userDBController.Get();

                if (account != null)
                {
                    // Kept in the phone's secure storage; a database of an older version holds it itself.
                    var pwdhass = await SecureStorage.Default.GetAsync(nameof(UserDB.pwdhass)) ?? account.pwdhass;
                    if (string.IsNullOrEmpty(pwdhass))
                        return false;

                    // The decoded text holds the username and the password joined by the first
                    // semicolon.
                    var passwordDecrypt = CryptoProvider.Base64Decode(pwdhass);

                    var username = passwordDecrypt.Split(new string[] { ";" }, StringSplitOptions.None)[0];
                    // The limit of 2 keeps any later semicolons in the password: "ana;p;w" gives
                    // username "ana" and password "p;w". Text without a semicolon throws here and
                    // ends in the catch, which returns false.
                    var password = passwordDecrypt.Split(new string[] { ";" }, 2, StringSplitOptions.None)[1];

                    var serviceConnect = new Evvilio.Services.ServiceConnect<List<Evvilio.Models.User>>();
                    // Password-grant form post to the Token endpoint; both values are escaped so
                    // characters such as & or = in them do not split the form fields.
                    var response = await serviceConnect.POST_URL_ENCODED("Token", string.Format("grant_type=password&username={0}&password={1}", Uri.EscapeDataString(username), Uri.EscapeDataString(password)), false);
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();

                        // The session user is built from the locally saved account, not from the
                        // token response.
                        Evvilio.Models.SessionData.Logged_User = new Evvilio.Models.User()
                        {
                            ID = account.GUID,
                            UserName = account.UserName,
                            Image = account.Image,
                            Name = account.Name,
                            Birthday = account.Birthday,
                            FirstName = account.FirstName,
                            Email = account.Email
                        };

                        // Setting the token is what makes the IsOnline getter read true from now
                        // on.
                        Evvilio.Models.SessionData.Token = JsonConvert.DeserializeObject<Evvilio.Models.Login>(json).access_token;
                        Evvilio.Models.SessionData.IsOnline = true;
                        IsOnline = true;

                        Evvilio.Services.ServiceConnect<Evvilio.Models.User> client = new Evvilio.Services.ServiceConnect<Evvilio.Models.User>();
                        // The profile fetch only updates the subscription state; a null profile
                        // still leaves the login counted as successful.
                        Evvilio.Models.User user = await client.RefreshDataAsync("api/Profile/Get", "", true);

                        if (user != null)
                        {
                            Evvilio.Models.SessionData.IsSubscribed = user.IsSubscribed;
                            // Si es miembro del Club, forzar PaddockClub
                            if (Evvilio.Models.SessionData.IsSubscribed == true)
                            {
                                Evvilio.Services.PurchaseService.online = true;
                            }
                        }

                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any failure in storage access, decoding, splitting or the requests ends here as
                // a failed login.
                return false;
            }
        }
    }
}
