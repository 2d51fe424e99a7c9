/*
 * Drives the circuit list page. It fills ListData from CircuitController, flags the circuit whose
 * GUID matches BluetoothManager's connected ID, and lets the user search for, connect, disconnect,
 * rename, delete and version-query circuits. The page's Appearing event subscribes handlers to
 * BluetoothManager's static events and reloads the list. Disappearing removes those handlers, so
 * Bluetooth callbacks reach this view model only while the page is shown. Searching and connecting
 * first pass through CheckPermission, which also starts BluetoothManager once permission is
 * present. The page's lblEmpty label is reused for status and error text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Mopups.Services;
using Plugin.Maui.Audio;
using Evvilio.Helper;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Models.Database;
using Microsoft.Maui.Controls;
using Evvilio.Views.NavigationBar;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;

namespace Evvilio.ViewModels
{
    public class CircuitsViewModel : MasterViewModel
    {
        private bool isConnected;

        public bool IsConnected
        {
            get { return isConnected; }
            set { SetProperty(ref isConnected, value); }
        }

        /// <summary>
        /// Cleared and refilled in place by LoadData, so views bound to ListData keep the same
        /// collection instance.
        /// </summary>
        private ObservableCollection<CircuitDB> listdata = new ObservableCollection<CircuitDB>();

        public ObservableCollection<CircuitDB> ListData
        {
            get { return this.listdata; }
            set { SetProperty(ref this.listdata, value); }
        }

        ContentPage Context;
        private object locked;


        public Command LoadItemsCommand { get; set; }

        public Command EditCircuitCommand { get; set; }

        public Command DisconnectCommand { get; set; }
        public Command ConnectCommand { get; set; }


        public Command NewCommand { get; set; }
        public Command PermissionsCommand { get; set; }
        public Command DeleteCommand { get; set; }
        public Command VersionCommand { get; set; }


        public CircuitsViewModel(ContentPage context)
        {
            this.Context = context;
            // Data starts true. LoadData sets it to false once at least one circuit is listed and
            // back to true for an empty list.
            this.Data = true;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            // Edit and Delete expect the record ID as a long and Connect expects the GUID as a
            // string, so command parameters from the view must have these types.
            EditCircuitCommand = new Command<long>(async (id) => await _EditCircuitCommand(id));
            ConnectCommand = new Command<string>(async (guid) => await _ConnectCommand(guid));
            DisconnectCommand = new Command(async () => await _DisconnectCommand());
            NewCommand = new Command(async () => await _NewCommand());
            PermissionsCommand = new Command(async () => await _PermissionsCommand());
            DeleteCommand = new Command<long>(async (id) => await _DeleteCommand(id));
            VersionCommand = new Command(async () => await _VersionCommand());



            // The page must contain a CustomNavigationBar named "CustomNavigation"; otherwise
            // FindByName returns null and the Initialize call fails.
            CustomNavigationBar cnb = Context.FindByName<CustomNavigationBar>("CustomNavigation");

            ObservableCollection<NavigationBarCommand> commands = new ObservableCollection<NavigationBarCommand>();

            // The bar's only button runs NewCommand, which checks permission and then calls
            // ButtonConnect with no specific circuit.
            commands.Add(new NavigationBarCommand() { Icon = "bluetooth", Text = ResourceManagerHelper.GetTranslation("CircuitsPage_Search"), Command = NewCommand });


            cnb.Initialize(true, ResourceManagerHelper.GetTranslation("CircuitsPage_Tracks"), commands, Colors.Transparent);


            this.Context.Appearing += Context_Appearing;

            this.Context.Disappearing += Context_Disappearing;

        }


        /// <summary>
        /// The value is the GUID reported by BluetoothManager. A record is inserted, with a default
        /// name and Connected false, only when no stored circuit already has that GUID, so repeated
        /// reports of one circuit add it once. The list reloads either way.
        /// </summary>
        private async void OnNewCircuitEvent(object sender, string value)
        {

            if (((await new CircuitController().GetList()).Where(d => d.GUID == value)).Count() <= 0)
            {
                await new CircuitController().Insert(new CircuitDB() { GUID = value, Nombre = "TORRENEX Home Cup", Connected = false });
            }
            await LoadData();
        }

        private async void OnConnectedEvent(object sender, string value)
        {
            await LoadData();

        }

        private async void OnDisconnectedEvent(object sender, bool value)
        {
            await LoadData();
        }

        /// <summary>
        /// Set by _VersionCommand and cleared by the first version reply. Only a reply to a request
        /// made from this page opens a dialog; other replies are ignored.
        /// </summary>
        private bool pressedVersion = false;
        private async void OnVersionEvent(object sender, string value)
        {
            if (pressedVersion)
            {
                pressedVersion = false;
                if (!string.IsNullOrEmpty(value))
                {
                    // These two version strings select message key cs_4, and any other non-empty
                    // version selects cs_6. Both dialogs share title cs_5 and put the version
                    // before the message.
                    if (value == "P-04.1A" || value == "P-04.16")
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("CircuitsViewModel.cs_5"), string.Format("{0} ,{1}", value, ResourceManagerHelper.GetTranslation("CircuitsViewModel.cs_4"))));
                    }
                    else
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("CircuitsViewModel.cs_5"), string.Format("{0} ,{1}", value, ResourceManagerHelper.GetTranslation("CircuitsViewModel.cs_6"))));
                    }
                }
            }
        }



        /// <summary>
        /// Pairs with Context_Disappearing. The BluetoothManager events are static, so handlers
        /// left attached would keep running for a hidden page. An Appearing without an intervening
        /// Disappearing would attach a second copy of each handler.
        /// </summary>
        private void Context_Appearing(object sender, EventArgs e)
        {
            BluetoothManager.OnTimeOut += OnTimeOutEvent;
            BluetoothManager.OnNewCircuit += OnNewCircuitEvent;
            BluetoothManager.OnConnected += OnConnectedEvent;
            BluetoothManager.OnDisconnected += OnDisconnectedEvent;
            BluetoothManager.OnVersion += OnVersionEvent;
            LoadItemsCommand.Execute(null);
        }

        private void Context_Disappearing(object sender, EventArgs e)
        {
            BluetoothManager.OnTimeOut -= OnTimeOutEvent;
            BluetoothManager.OnNewCircuit -= OnNewCircuitEvent;
            BluetoothManager.OnConnected -= OnConnectedEvent;
            BluetoothManager.OnDisconnected -= OnDisconnectedEvent;
            BluetoothManager.OnVersion -= OnVersionEvent;
        }

        private void OnTimeOutEvent(object sender, bool value)
        {
            (Context.FindByName<Label>("lblEmpty")).Text = ResourceManagerHelper.GetTranslation("CircuitsViewModel.cs_0");
        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            try
            {
                // CheckPermission runs before every load, including after a delete, and starts
                // Bluetooth when permission is present. Its result is ignored here, so the stored
                // list loads even without permission.
                await CheckPermission();
                await LoadData();

            }
            catch (Exception ex)
            {
            }
        }

        async Task<bool> CheckPermission()
        {
            // The major version is the text before the first dot, converted to an integer; for
            // example "11.0.1" gives 11. On Android it comes from DeviceInfo.VersionString;
            // elsewhere it comes from IVersion.GetVersion.
            if (Device.RuntimePlatform == "Android")
            {
                // Android 11 and below go through the location permission, and later versions go
                // through the Bluetooth permission. On both paths a missing permission is
                // requested once, and Bluetooth starts only if it is granted. For example, "12"
                // takes the Bluetooth path.
                if (Convert.ToInt32(DeviceInfo.VersionString.Split('.')[0]) <= 11)
                {
                    bool gp = await HardwarePermissionProvider.CheckPermissionLocation();
                    if (!gp)
                    {
                        bool r = await HardwarePermissionProvider.SetLocationPermission();
                        if (r)
                        {
                            await BluetoothManager.Start();
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        await BluetoothManager.Start();
                        return true;
                    }

                }
                else
                {
                    IAndroidBluetoothPermission bp = new IAndroidBluetoothPermission();
                    var g = await bp.HasBluetoothPermission();
                    if (g != PermissionStatus.Granted)
                    {
                        if (await bp.GetAccessPermission() == PermissionStatus.Granted)
                        {
                            await BluetoothManager.Start();
                            return true;
                        }
                        else
                            return false;
                    }
                    else
                    {
                        await BluetoothManager.Start();
                        return true;
                    }
                }
            }
            else
            {
                IVersion iv = new IVersion();

                // Off Android, version 13 and above need IBluetoothPermission. It is only checked,
                // never requested here, and when missing the explanation goes to lblEmpty. Below
                // 13, for example "12.4" giving 12, Bluetooth starts with no check.
                if (Convert.ToInt32(iv.GetVersion().Split('.')[0]) >= 13)
                {
                    var ibt = new IBluetoothPermission();
                    if (ibt.HasBluetoothPermission())
                    {
                        await BluetoothManager.Start();
                        return true;
                    }
                    else
                    {
                        (Context.FindByName<Label>("lblEmpty")).Text = ResourceManagerHelper.GetTranslation("CircuitsViewModel.cs_1");
                        return false;
                    }

                }
                else
                {
                    await BluetoothManager.Start();
                    return true;
                }

            }
        }

        /// <summary>
        /// Esta función puebla el listview.
        /// </summary>
        public async Task LoadData()
        {

            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                ListData.Clear();

                var tracks = await new CircuitController().GetList();

                foreach (CircuitDB d in tracks)
                {
                    // A record is flagged only while BluetoothManager reports a connection and its
                    // GUID equals the string form of connectedID. Every other record keeps the
                    // Connected value it was loaded with.
                    if (BluetoothManager.connected)
                        if (d.GUID == BluetoothManager.connectedID.ToString())
                        {
                            d.Connected = true;
                        }

                    ListData.Add(d);
                }

                // This block writes page state, so it is posted to the main thread. At least one
                // circuit sets Data to false; none sets Data to true and writes the empty-list
                // text to lblEmpty.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = false;

                    if (ListData.Count > 0)
                    {
                        this.Data = false;
                    }
                    else
                    {
                        this.Data = true;
                        (Context.FindByName<Label>("lblEmpty")).Text = ResourceManagerHelper.GetTranslation("CircuitsViewModel.cs_2");
                    }
                });



            }
            catch (Exception ex)
            {

            }
            finally
            {
                IsBusy = false;
            }

        }

        async Task _EditCircuitCommand(long ID)
        {


            // First throws if the ID is not in ListData. The popup opens with the circuit's
            // current name.
            var popup = new CircuitEditControlPage(ListData.Where(d => d.ID == ID).First().Nombre);


            await MopupService.Instance.PushAsync(popup);

            // A null result ends the edit with no change. Any other string becomes the new name,
            // is saved through Update, and the list reloads.
            string result = await popup.PopupClosedTask;//Esto hace que espere hasta que se cierre el popup
            if (result != null)
            {
                // a result has been returned, process it
                var p = ListData.Where(d => d.ID == ID).First();
                p.Nombre = result.ToString();

                await new CircuitController().Update(p);

                await LoadData();
            }
        }

        async Task _DeleteCommand(long ID)
        {

            var popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Borrar"), ResourceManagerHelper.GetTranslation("General_DeleteAsk"), true);
            await MopupService.Instance.PushAsync(popup);

            // The dialog's task yields true only on confirmation; otherwise nothing is deleted.
            if (await popup.PopupClosedTask)
            {
                var p = ListData.Where(d => d.ID == ID).First();

                await new CircuitController().Delete(p);

                // Bluetooth is disconnected after any deletion, whichever circuit was removed. The
                // reload goes through ExecuteLoadItemsCommand, so permissions are checked again.
                await BluetoothManager.Disconnect();

                await ExecuteLoadItemsCommand();
            }

        }

        async Task _ConnectCommand(string GUID)
        {
            if (await CheckPermission())
            {
                // new Guid throws FormatException for a malformed string, and that exception
                // escapes from the command handler.
                await BluetoothManager.ButtonConnect(new Guid(GUID));
            }
        }

        async Task _DisconnectCommand()
        {

            await BluetoothManager.Disconnect();

        }


        async Task _NewCommand()
        {
            try
            {
                if (await CheckPermission())
                {
                    // The status text is posted before ButtonConnect runs. If anything in the try
                    // block fails, the exception message replaces it in lblEmpty.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {

                        (Context.FindByName<Label>("lblEmpty")).Text = ResourceManagerHelper.GetTranslation("CircuitsViewModel.cs_3");

                    });

                    await BluetoothManager.ButtonConnect(null);
                }

            }
            catch (Exception ex)
            {

                (Context.FindByName<Label>("lblEmpty")).Text = ex.Message;
            }
        }

        /// <summary>
        /// Permissions
        /// </summary>
        async Task _PermissionsCommand()
        {

        }

        async Task _VersionCommand()
        {
            try
            {
                // The flag must be set before the request is written, so that OnVersionEvent
                // treats the reply as one asked for from this page.
                pressedVersion = true;
                await BluetoothManager.Write("01", "VERS", "");
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Control de si hay un circuito conectado para realizar la opción
        /// </summary>
        bool ConnectedControl()
        {
            // The dialog is pushed without awaiting so that the method can return its result
            // synchronously; callers get false while no circuit is connected.
            if (BluetoothManager.connected == false)
            {
                MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups"), ResourceManagerHelper.GetTranslation("General_ConnectTrackError")));
                return false;
            }
            else return true;
        }
    }
}
