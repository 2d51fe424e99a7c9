/*
 * Runs a four-step popup wizard that links a controller to a car over Bluetooth and saves the new
 * link to the local database. Taps go through StepsCommand, whose stage counter changes the
 * instructions and which controls are visible. The second stage sends the EMPA request and arms a
 * 30-second timeout. Replies arrive through the static Bluetooth message event, which is
 * subscribed in the constructor and dropped when the page disappears. Fragments of an "&EMPA "
 * reply are joined until a bare line break, then parsed into car and controller IDs; older links
 * are marked obsolete, the car is updated, PARE is sent and the wizard advances. Ok and Cancel
 * close the popup and complete PopupClosedTask with true or false.
 */
using System.Text;

namespace Evvilio.ViewModels;

public class LinkControllerViewModel : MasterViewModel
{
    private ContentPage Context;
    private ContentPage Parent;
    public Command LoadItemsCommand { get; set; }
    public Command StepsCommand { get; set; }
    public Command CancelCommand { get; set; }
    public Command OkCommand { get; set; }

    /// <summary>
    /// Current wizard stage, 1 to 4; each case of _StepsCommand sets the next value inside a
    /// main-thread action, so the new value is seen only after that action runs.
    /// </summary>
    private int step = 1;
    /// <summary>
    /// Fragments of the current EMPA reply, kept in arrival order and joined when the reply ends.
    /// </summary>
    private List<string> globalMessages = new List<string>();
    private string syncID = string.Empty;
    private string globalControllerID = string.Empty;
    /// <summary>
    /// True from an "&amp;EMPA " header until the closing "\r\n" message.
    /// </summary>
    private bool received;
    private TaskCompletionSource<bool> _taskCompletionSource;

    private Label lblInstrucciones;
    private Image imageMando;
    private ToolbarItem btnSincronizar;
    /// <summary>
    /// Callers await this to learn whether the popup closed through Ok (true) or Cancel (false).
    /// </summary>
    public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

    /// <summary>
    /// Counts "AT\r\n" lines: the first moves it from 0 to 1, and later ones act on the value 1.
    /// </summary>
    private int ATReset = 0;
    private bool synchronicing = false;
    private int test = 0;
    /// <summary>
    /// Text between "&amp;EMPA " and the first comma of the latest reply header, copied to syncID
    /// once the full reply is handled.
    /// </summary>
    private string syncid = "";
    /// <summary>
    /// Sync entries that get an ELIM command, one per AT line while deleteAditional is true.
    /// </summary>
    private Queue<Models.SyncTable> deleteList = new Queue<Models.SyncTable>();
    private Models.Database.SyncDB SelectedSync = new Models.Database.SyncDB();
    /// <summary>
    /// Null when the database has no controller with the parsed GUID, which makes the page send
    /// MANDO_CREATE.
    /// </summary>
    private Models.Database.MandoDB mandoFound;
    private bool deleteAditional = false;
    private Models.Database.CarDB car;
    private Grid buttonNext;
    private Grid buttonCancel;
    private ActivityIndicator activityIndicator;
    private Button btnStart;
    /// <summary>
    /// Set by stage 3; the 30-second timer reads it to tell whether the reply came in time.
    /// </summary>
    private bool empaStarted = false;
    private Grid btnFinalize;

    public LinkControllerViewModel(ContentPage context, ContentPage parent, Models.Database.CarDB car)
    {
        Context = context;
        Parent = parent;
        Data = false;
        this.car = car;
        _taskCompletionSource = new TaskCompletionSource<bool>();

        // FindByName returns null for a missing name, and the handlers below use these controls
        // without checks, so the page must define each of them.
        lblInstrucciones = Context.FindByName<Label>("lblInstrucciones");
        imageMando = Context.FindByName<Image>("imageMando");

        LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        StepsCommand = new Command(async () => await _StepsCommand());
        CancelCommand = new Command(async () => await _CancelCommand());
        OkCommand = new Command(async () => await _OkCommand());
        // Static event, so the handler stays attached until context_Disappearing removes it.
        Services.BluetoothManager.OnBLMessage += OnNewBLMessage;
        Context.Disappearing += context_Disappearing;
        activityIndicator = Context.FindByName<ActivityIndicator>("InnerActivityIndicator");
        buttonNext = Context.FindByName<Grid>("btnNext");
        buttonCancel = Context.FindByName<Grid>("btnCancel");
        btnStart = Context.FindByName<Button>("btnStart");
        btnFinalize = Context.FindByName<Grid>("btnFinalize");
        // Resets pairing state and clears the Bluetooth manager's queue before the wizard starts.
        globalMessages.Clear();
        step = 1;
        ATReset = 0;
        synchronicing = false;
        test = 0;
        syncID = string.Empty;
        deleteAditional = false;
        deleteList = new Queue<Models.SyncTable>();
        Services.BluetoothManager.ClearQueue();
    }
    protected async override Task ExecuteLoadItemsCommand()
    {
        try
        {
            await LoadData();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Detaches from the static event when the page goes away.
    /// </summary>
    private void context_Disappearing(object? sender, EventArgs e)
    {
        Services.BluetoothManager.ClearQueue();
        Services.BluetoothManager.OnBLMessage -= OnNewBLMessage;
    }

    protected async Task _OkCommand()
    {
        await Mopups.Services.MopupService.Instance.PopAsync(true);
        // Cancel and Ok both complete the task; only the first close of the same popup sets the
        // result.
        if (_taskCompletionSource != null)
        {
            _taskCompletionSource.TrySetResult(true);
        }
    }

    protected async Task _CancelCommand()
    {
        // Only Cancel clears the Bluetooth queue before closing; Ok leaves it as is.
        Services.BluetoothManager.ClearQueue();
        await Mopups.Services.MopupService.Instance.PopAsync(true);
        if (_taskCompletionSource != null)
        {
            _taskCompletionSource.TrySetResult(false);
        }
    }

    /// <summary>
    /// Each case posts its work to the main thread because it changes controls, so the method
    /// returns before the UI and step change.
    /// </summary>
    protected async Task _StepsCommand()
    {
        switch (step)
        {
            case 1:
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    lblInstrucciones.Text = Helper.ResourceManagerHelper.GetTranslation("LinkControllerViewModel.cs_0");
                    imageMando.IsVisible = true;
                    step = 2;
                    btnStart.Text = Helper.ResourceManagerHelper.GetTranslation("LinkControllerPage_2");
                });
                break;
            case 2:
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    lblInstrucciones.Text = Helper.ResourceManagerHelper.GetTranslation("LinkControllerViewModel.cs_5");
                    imageMando.Source = ImageSource.FromFile("mandoscx2.jpg");
                    // Sync runs off the UI thread and is not awaited, so the timer starts at once.
                    Task.Run(async () =>
                    {
                        await Sync();
                    });
                    // Fires once after 30 s because the callback returns false. If stage 3 has not
                    // run by then, the timeout text and Cancel are shown; the inner else runs only
                    // if empaStarted turned true between the outer check and the dispatched
                    // action.
                    Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(30),
                        () =>
                        {
                            if (!empaStarted)
                            {
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    if (!empaStarted)
                                    {
                                        lblInstrucciones.Text =
                                            Helper.ResourceManagerHelper.GetTranslation("LinkControllerViewModel.cs_8");
                                        buttonCancel.IsVisible = true;
                                        btnFinalize.IsVisible = false;
                                    }
                                    else
                                    {
                                        lblInstrucciones.Text = Helper.ResourceManagerHelper.GetTranslation("LinkControllerViewModel.cs_2");
                                        buttonCancel.IsVisible = false;
                                        btnFinalize.IsVisible = true;
                                    }
                                });
                            }

                            return (false); //true to continue polling the timer, false to stop it
                        });
                    buttonNext.IsVisible = false;
                    buttonCancel.IsVisible = false;
                    step = 3;
                });
                break;
            case 3:
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    empaStarted = true;
                    activityIndicator.IsVisible = true;
                    lblInstrucciones.Text = Helper.ResourceManagerHelper.GetTranslation("LinkControllerViewModel.cs_2");
                    imageMando.IsVisible = false;
                    step = 4;
                    buttonCancel.IsVisible = false;
                    btnFinalize.IsVisible = false;
                });
                break;
            // Stage 4 leaves step at 4, so further calls repeat this stage.
            case 4:
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    activityIndicator.IsVisible = false;
                    lblInstrucciones.Text = Helper.ResourceManagerHelper.GetTranslation("LinkControllerViewModel.cs_7");
                    imageMando.IsVisible = false;
                    btnStart.IsVisible = true;
                    btnStart.Text = Helper.ResourceManagerHelper.GetTranslation("LinkControllerPage_2");
                });
                break;
        }
    }

    /// <summary>
    /// One message can pass several of the checks below, because they are separate if blocks.
    /// </summary>
    private async void OnNewBLMessage(object? sender, string msg)
    {
        if (msg.Contains("AT\r\n"))
        {
            if (ATReset == 1)
            {
                // With deletions pending, the counter goes back to 0 and, after a 5 s wait, ELIM
                // is sent for the next queued entry; otherwise pairing finishes the same way as
                // after a full reply.
                if (deleteAditional)
                {
                    ATReset = 0;
                    var deleteSync = deleteList.Dequeue();
                    // Cleared after the last entry is taken, so the next AT line goes to the
                    // pairing branch.
                    if (deleteList.Count() == 0)
                    {
                        deleteAditional = false;
                    }
                    Services.BluetoothManager.ClearQueue();
                    await Task.Delay(5000);
                    await Services.BluetoothManager.Write(deleteSync.SyncID, "ELIM", deleteSync.SyncID.Replace("0", ""));
                }
                else
                {
                    // ATReset stays at 1 on this path, so every later AT line lands here again.
                    await DoPare();
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnFinalize.IsVisible = true;

                        if (mandoFound == null)
                        {
                            MessagingCenter.Send<string>(globalControllerID, "MANDO_CREATE");
                        }
                    });
                    await _StepsCommand();
                }
            }
            else
            {
                ATReset++;
            }
        }

        if (msg.Contains("&EMPA ERROR"))
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lblInstrucciones.Text = Helper.ResourceManagerHelper.GetTranslation("LinkControllerViewModel.cs_4");
            });
        }
        else if (msg.Contains("&EMPA "))
        {
            // For a header "&EMPA 12,..." this keeps "12".
            syncid = msg.Replace("&EMPA ", "").Split(new string[] { "," }, StringSplitOptions.None)[0];
            received = true;
        }

        if (received)
        {
            // The header is stored too when it has no "\r\n"; its prefix is removed after joining.
            if (!msg.Contains("\r\n"))
            {
                globalMessages.Add(msg);
            }

            // Only a message equal to "\r\n" ends the reply; a fragment holding a line break plus
            // other text is neither stored nor ends it.
            if (msg == "\r\n")
            {
                received = false;
                StringBuilder strb = new StringBuilder();
                foreach (var m in globalMessages)
                {
                    strb.Append(m);
                }

                string temp = strb.ToString().Replace("&EMPA ", "");
                if (temp.Length < 2 || !temp.Substring(2).Contains("-"))
                {
                    globalMessages.Clear();
                    return;
                }
                // Step is 3 here, so this call runs stage 3, showing the activity indicator; the
                // call after saving runs stage 4.
                await _StepsCommand();
                // Removes the first two characters of the joined reply. Shorter replies are
                // skipped above.
                SelectedSync.Sync = temp.Replace("&EMPA ", "").Substring(2, temp.Length - 2);

                syncID = syncid;
                var savedCar = Services.BluetoothManager.syncTable;
                // The reply holds "car-controller". The part before the first '-' is the car ID
                // and the part after it is the controller ID, with commas and spaces removed.
                // Replies with no '-' are skipped above.
                string carID = SelectedSync.Sync.Split(new string[] { "-" }, StringSplitOptions.None)[0]
                    .Replace(",", "").Replace(" ", "");
                // Example: temp "XY1,2-3 4" gives Sync "1,2-3 4", carID "12" and controllerID
                // "34"; with a second '-', only the text up to it is used.
                string controllerID = SelectedSync.Sync.Split(new string[] { "-" }, StringSplitOptions.None)[1]
                    .Replace(",", "").Replace(" ", "");
                globalControllerID = controllerID;
                // Looked up before the UI update so MANDO_CREATE is sent only for controllers not
                // yet stored.
                mandoFound = await new Models.Database.MandoController().GetByGUID(controllerID);
                var car = savedCar.Where(d => d.CarID == carID);
                var controllerFound = savedCar.Where(d => d.ControllerID == controllerID);

                Models.SyncTable carSynchro = new Models.SyncTable();
                Models.SyncTable controllerSynchro = new Models.SyncTable();

                if (car != null && car.Count() > 0)
                {
                    carSynchro = car.First();
                }
                if (controllerFound != null && controllerFound.Count() > 0)
                {
                    controllerSynchro = controllerFound.First();
                }

                // Every stored car whose Sync equals this car ID is flagged ObsoletedLink.
                if (car.Count() > 0)
                {
                    var carList = new Models.Database.CarController().GetList().Result.Where(d => d.Sync == car.First().CarID);
                    if (carList != null && carList.Count() > 0)
                    {
                        foreach (var _car in carList)
                        {
                            _car.ObsoletedLink = true;
                            await new Models.Database.CarController().Update(_car);
                        }
                    }
                }

                // For each sync entry that uses this controller, cars linked to that entry's car
                // ID are flagged too.
                if (controllerFound.Count() > 0)
                {
                    foreach (var _controller in controllerFound)
                    {
                        var controllerList = new Models.Database.CarController().GetList().Result.Where(d => d.Sync == _controller.CarID);

                        if (controllerList != null && controllerList.Count() > 0)
                        {
                            foreach (var _car in controllerList)
                            {
                                _car.ObsoletedLink = true;
                                await new Models.Database.CarController().Update(_car);
                            }
                        }
                    }
                }

                // Written after the flagging above, so this car's record ends with ObsoletedLink
                // false even if it matched there.
                this.car.SyncID = syncID;
                this.car.Sync = carID;
                this.car.ControllerID = controllerID;
                this.car.ObsoletedLink = false;

                await new Models.Database.CarController().Update(this.car);

                // PARE and its 5 s wait finish before Finalize is shown.
                await DoPare();

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    btnFinalize.IsVisible = true;

                    if (mandoFound == null)
                    {
                        MessagingCenter.Send<string>(globalControllerID, "MANDO_CREATE");
                    }
                });
                await _StepsCommand();
            }
        }
    }

    public async Task LoadData()
    {
        // IsBusy keeps loads from overlapping; finally resets it even if the body throws.
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DoPare()
    {
        // Callers continue only after the 5 s wait that follows the write.
        await Services.BluetoothManager.Write("01", "PARE", "");
        await Task.Delay(5000);
    }

    public async Task Sync()
    {
        try
        {
            synchronicing = true;
            await Services.BluetoothManager.Write("01", "EMPA", "SI");
            // Fragments are cleared after the request is written, so collection starts fresh.
            globalMessages.Clear();
        }
        catch (Exception ex)
        {
        }
    }
}
