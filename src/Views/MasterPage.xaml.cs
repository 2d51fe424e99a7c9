/*
 * Hosts the app's flyout shell. The detail area starts on a race manager page, and the menu list
 * drives navigation, popups, a music toggle and an exit sequence. The constructor wires Bluetooth
 * events. A connection shows a reusable "preparing" dialog, and a repeating timer updates its text
 * until the connection-ready event closes it. Pairing text is parsed into sync entries. The flags
 * popupInitialize and initializing are shared between these handlers. Messaging-center messages
 * let other pages open a controller-creation popup or the flyout menu.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Mopups.Services;
using Evvilio.Clases;
using Evvilio.Clases.Yeelight;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;

namespace Evvilio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterPage : FlyoutPage
    {
        private MasterPageMaster _masterPage;
        /// <summary>
        /// Created once in the constructor and reused, so the connection handlers update and close
        /// the same dialog instance.
        /// </summary>
        private CustomDialogPage preparing;
        /// <summary>
        /// Guards against pushing the preparing dialog again on repeated connection events; it is
        /// reset only when the connection becomes ready.
        /// </summary>
        private bool popupInitialize;
        public RaceManagerPage racePage;
        private NavigationPage navigationPage;
        /// <summary>
        /// Starts true and is never set back to true, so after the first ready event any later
        /// timer fires once and stops.
        /// </summary>
        private bool initializing = true;

        public MasterPage()
        {
            InitializeComponent();
            // Built once and pushed modally each time the menu selects the main page.
            navigationPage = new NavigationPage(new MainPage());
            NavigationPage.SetHasNavigationBar(navigationPage, false);
            FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover;
            _masterPage = this.FindByName<MasterPageMaster>("masterPage");
            _masterPage.ListView.ItemSelected += ListView_ItemSelected;
            Detail = racePage = new RaceManagerPage();
            BluetoothManager.OnConnected += OnConnectedEvent;
            BluetoothManager.OnPare += OnPareEventHandler;
            preparing = new CustomDialogPage(ResourceManagerHelper.GetTranslation("MasterPage_1", false), ResourceManagerHelper.GetTranslation("MasterPage_2", false), false, false);
            BluetoothManager.OnConnectionReady += OnConnectionReadyEventHandler;
            Appearing += MasterPage_Appearing;

            MessagingCenter.Subscribe<string>(this, "MANDO_CREATE", (sender) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    MopupService.Instance.PushAsync(new NewMandoControlPage(sender, false, 1), true);
                });
            });

            MessagingCenter.Subscribe<string>(this, "OPEN_MENU", (sender) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    IsPresented = true;
                });
            });

            // Reads the config synchronously through Result. MusicVolume is divided by 10, so a
            // stored 5 plays at 0.5. The return only skips the mute below, since nothing follows
            // it.
            if (GlobalSettings.BackgroundMusic)
            {
                ConfigDB config = new ConfigController().Get().Result;
                Evvilio.Platform.Services.AudioService.ChangeBackgroundMusic(GlobalSettings.SelectedMusic, config.MusicVolume / 10f);
                return;
            }
            Evvilio.Platform.Services.AudioService.SetVolume(0f);
        }

        private void MasterPage_Appearing(object sender, EventArgs e)
        {
        }

        private async void OnConnectedEvent(object sender, string value)
        {
            try
            {
                if (!popupInitialize)
                {
                    popupInitialize = true;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        preparing.UpdateText(ResourceManagerHelper.GetTranslation("MasterPage_3", false));
                        MopupService.Instance.PushAsync(preparing, true);
                    });
                }

                // Each connection event starts its own timer, even when the dialog is already
                // showing.
                Device.StartTimer(TimeSpan.FromSeconds(30), () =>
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        preparing.UpdateText(ResourceManagerHelper.GetTranslation("MasterPage_4", false));
                    });
                    // Returning initializing keeps the timer repeating every 30 seconds until the
                    // connection-ready handler clears it.
                    return initializing;
                });
            }
            catch (Exception)
            {
            }
        }

        private async void OnPareEventHandler(object sender, StringBuilder paired)
        {
            // Clears the table first, so it holds only the entries parsed from this pairing text.
            BluetoothManager.ClearSync();
            // Splits on "Coche". Only blocks longer than 80 characters are parsed, so short
            // fragments, such as text before the first marker, are skipped.
            string[] parts = paired.ToString().Split(new string[] { "Coche" }, StringSplitOptions.None);
            // carIndex is not changed inside the loop, so the replacement below always removes "
            // 1,".
            int carIndex = 1;
            foreach (string part in parts)
            {
                if (!string.IsNullOrEmpty(part) && part.Length > 80)
                {
                    // Takes the character at index 1 of the block and prefixes "0". For example, a
                    // block starting " 3:" gives "03".
                    string syncId = "0" + part.Substring(1, 1);
                    string carId = part.Substring(3, part.Length - 3);
                    string controllerId = string.Empty;
                    // Removes commas and line breaks, then turns spaces into commas, so the
                    // remaining tokens become comma-separated.
                    carId = carId.Replace(" " + carIndex.ToString() + ",", "").Replace(",", "").Replace("\r\n", "").Replace(" ", ",");
                    // Every "Mando" marker, with or without a digit from 1 to 9, becomes "-",
                    // which splits the car part from the controller part. The PARE acknowledgment
                    // text is also stripped.
                    carId = carId.Replace("Mando,1", "-").Replace("Mando,2", "-").Replace("Mando,3", "-").Replace("Mando,4", "-").Replace("Mando,5", "-").Replace("Mando,6", "-").Replace("Mando,7", "-").Replace("Mando,8", "-").Replace("Mando,9", "-").Replace("Mando", "-").Replace("&OK,[PARE,01]", "").Replace("\r\n", "");
                    string[] pieces = carId.Split(new string[] { "-" }, StringSplitOptions.None);
                    // The car id is the first piece with its separating commas removed.
                    carId = pieces[0].Replace(",", "");
                    // A block without a "Mando" marker has no controller, so the controller id
                    // stays empty.
                    controllerId = pieces.Length > 1 ? pieces[1].Replace(",", "").Replace("&OK[PARE01]", "") : string.Empty;
                    BluetoothManager.AddSync(new SyncTable { SyncID = syncId, ControllerID = controllerId, CarID = carId });
                }
            }
            // Sent once after the loop, even when no block produced an entry.
            MessagingCenter.Send(this, "SYNC_CREATED");
        }

        private async void OnConnectionReadyEventHandler(object sender, bool value)
        {
            // Resets both flags and closes the dialog on the UI thread, so the next connection
            // event shows the dialog again.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                initializing = false;
                popupInitialize = false;
                preparing.Close();
            });
        }

        private async void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The cast yields null both for non-menu items and for the null selection that follows
            // clearing SelectedItem, so those calls return early.
            MasterPageMenuItem menuItem = e.SelectedItem as MasterPageMenuItem;
            if (menuItem == null)
            {
                return;
            }

            // Item 3 is the exit flow. The app closes only when the confirmation popup's closed
            // task returns true.
            if (menuItem.Id == 3)
            {
                CustomDialogPage popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_16", false), ResourceManagerHelper.GetTranslation("MainPage_17", false), true, true);
                await MopupService.Instance.PushAsync(popup, true);
                if (await popup.PopupClosedTask)
                {
                    await Task.Delay(1000);
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_18", false), ResourceManagerHelper.GetTranslation("MainPage_19", false), false, false), true);
                    int sumDelay = 0;
                    // Only entries with both a car and a controller id receive the seven reset
                    // commands. Each adds 3000 ms, so two paired cars wait 6 seconds before the
                    // app closes.
                    foreach (SyncTable sync in BluetoothManager.syncTable)
                    {
                        if (sync.CarID != string.Empty && sync.ControllerID != string.Empty)
                        {
                            await BluetoothManager.Write(sync.SyncID, "LIBRE", "");
                            await BluetoothManager.Write(sync.SyncID, "GASO", "0");
                            await BluetoothManager.Write(sync.SyncID, "REDU", "100");
                            await BluetoothManager.Write(sync.SyncID, "FRENO", "100");
                            await BluetoothManager.Write(sync.SyncID, "MOTO", "100");
                            await BluetoothManager.Write(sync.SyncID, "SILU", "");
                            await BluetoothManager.Write(sync.SyncID, "AUTO", "0");
                            sumDelay += 3000;
                        }
                    }
                    // The light event is raised before the wait, so it runs while the commands are
                    // still settling.
                    YeelightEvents.OnLightEvent?.Invoke("", YeelightEventsEnum.OnApplicationClose);
                    await Task.Delay(sumDelay);
                    new ICloseApplication().CloseApplication();
                }
                return;
            }

            // A menu item without a target type toggles background music. It mutes or sets the
            // volume to 0.1 and stores the opposite flag in the config.
            if (menuItem.TargetType == null)
            {
                ConfigDB config = await new ConfigController().Get();
                if (GlobalSettings.BackgroundMusic)
                {
                    Evvilio.Platform.Services.AudioService.SetVolume(0f);
                    config.BackgroundMusic = false;
                }
                else
                {
                    Evvilio.Platform.Services.AudioService.SetVolume(0.1f);
                    config.BackgroundMusic = true;
                }
                await new ConfigController().Update(config);
                // Clearing the selection lets the same item be picked again.
                _masterPage.ListView.SelectedItem = null;
                IsPresented = false;
                return;
            }

            if (menuItem.TargetType == typeof(MainPage))
            {
                await Navigation.PushModalAsync(navigationPage, true);
            }
            else if (menuItem.TargetType == typeof(ResizeDialogPage))
            {
                await MopupService.Instance.PushAsync(new ResizeDialogPage(), true);
            }
            else if (menuItem.TargetType == typeof(RaceChangeModePage) && ConnectedControl())
            {
                await MopupService.Instance.PushAsync(new RaceChangeModePage(), true);
            }
            // Unmatched target types, and a failed connection check, only close the flyout.
            IsPresented = false;
            _masterPage.ListView.SelectedItem = null;
        }

        private bool ConnectedControl()
        {
            // Fails only on Android, in non-analog mode, with no Bluetooth connection. The error
            // dialog is pushed without awaiting it, and the method returns false immediately.
            if (!GlobalSettings.isAnalogic && Device.RuntimePlatform == "Android" && !BluetoothManager.connected)
            {
                MopupService.Instance.PushAsync(new CustomDialogPage("Ups!", ResourceManagerHelper.GetTranslation("General_ConnectTrackError", false), false, true), true);
                return false;
            }
            return true;
        }
    }
}
