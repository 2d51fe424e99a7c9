/*
 * Runs a quick-tour popup step that asks a Bluetooth device for its link data, collects the reply,
 * and stores a car and a controller built from it. When the page appears it subscribes to
 * Bluetooth messages and sends the "EMPA" request. Reply fragments are gathered from the first one
 * containing "&EMPA " until a bare "\r\n" fragment arrives. The joined reply is then parsed, saved
 * through CarController and MandoController, and followed by a "PARE" write before the Next step
 * is shown. When the page disappears, the queue is cleared and the handler is unsubscribed.
 */
using Evvilio.Models.Database;
using Newtonsoft.Json;
using Evvilio.Services;
using Evvilio.Helper;
using System.Text;


namespace Evvilio.Views.QuickTourSteps;

public partial class RaceQuickTourStep3PopUp : BaseQuickTourPage, IQuickTourLauncher
{

    string syncid = "";
    string syncID = string.Empty;
    string globalControllerID = string.Empty;
    /// <summary>
    /// Set by the fragment containing "&amp;EMPA " and reset by the "\r\n" terminator. Fragments
    /// are collected only while this is true.
    /// </summary>
    bool received = false;
    /// <summary>
    /// Holds the reply fragments in arrival order. The "&amp;EMPA " fragment itself is included.
    /// </summary>
    List<string> globalMessages = new List<string>();

    SyncDB SelectedSync = new SyncDB();

    MandoDB mandoFound;
    CarDB car;

    int ATReset = 0;

    bool synchronicing;

    public RaceQuickTourStep3PopUp()
    {
        InitializeComponent();

        Appearing += RaceQuickTourStep2PopUp_Appearing;
        Disappearing += RaceQuickTourStep2PopUp_Disappearing;
    }

    async void RaceQuickTourStep2PopUp_Appearing(object sender, EventArgs e)
    {
        try
        {
            // Subscribes before Sync writes the request, so a fast reply still reaches
            // OnNewBLMessage.
            BluetoothManager.OnBLMessage += this.OnNewBLMessage;
            await Sync();

        }
        catch (Exception ex)
        {

        }
    }

    async void RaceQuickTourStep2PopUp_Disappearing(object sender, EventArgs e)
    {
        BluetoothManager.ClearQueue();

        // Pairs with the subscription in Appearing. Without it, a later Appearing would add a
        // second handler and each reply would be processed twice.
        BluetoothManager.OnBLMessage -= this.OnNewBLMessage;
    }

    public async Task Sync()
    {
        try
        {
            synchronicing = true;
            BluetoothManager.ClearQueue();
            // Cleared before the write: a reply that comes back at once must not be dropped.
            globalMessages.Clear();

            await BluetoothManager.Write("01", "EMPA", "SI");
        }
        catch (Exception ex)
        {
        }
    }

    public Task LaunchAsync() => Mopups.Services.MopupService.Instance.PushAsync(this, false);


    async void OnNewBLMessage(object sender, string msg)
    {
        if (msg.Contains("&EMPA "))
        {
            // The text after "&EMPA " up to the first comma. For example, "&EMPA 01,AB-CD" gives
            // "01".
            syncid = msg.Replace("&EMPA ", "").Split(',')[0];

            received = true;
        }

        if (received)
        {

            // The terminator is kept out of the list, so it never becomes part of the joined
            // reply.
            if (msg.Contains("\r\n") == false)
            {
                globalMessages.Add(msg);
            }

            if (msg == "\r\n")
            {

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    this.FindByName<Label>("lblSearching").Text = ResourceManagerHelper.GetTranslation("LinkControllerViewModel.cs_2", false);
                });

                received = false;




                StringBuilder sb = new StringBuilder();


                foreach (var item in globalMessages)
                {
                    sb.Append(item);
                }


                var sync = sb.ToString().Replace("&EMPA ", "");

                // Drops the first two characters of the joined reply. A reply shorter than two
                // characters is ignored.
                if (sync.Length < 2)
                    return;
                // Continuing the example, "&EMPA 01,AB-CD" becomes "01,AB-CD" and then ",AB-CD".
                SelectedSync.Sync = sync.Replace("&EMPA ", "").Substring(2, sync.Length - 2);

                syncID = syncid;

                List<Models.SyncTable> syncTable = BluetoothManager.syncTable;


                // The reply is split on '-': the part before it becomes the car's sync value, the
                // part after it the controller ID, with commas and spaces removed. Without a '-',
                // the reply is ignored.
                if (!SelectedSync.Sync.Contains('-'))
                    return;
                string newSync = SelectedSync.Sync.Split('-')[0].Replace(",", "").Replace(" ", "");
                // Only the text between the first and second '-' is kept. ",AB-CD" gives newSync
                // "AB" and controllerID "CD".
                string controllerID = SelectedSync.Sync.Split('-')[1].Replace(",", "").Replace(" ", "");

                globalControllerID = controllerID;

                //Insertamos el coche
                car = new CarDB();
                car.Nombre = "TORRENEX Advance Car";
                car.Brand = "Evvilio";
                car.Digital = true;
                car.Sync = newSync;
                car.SyncID = syncID;
                car.ControllerID = controllerID;
                car.ObsoletedLink = false;

                await new CarController().Insert(car);

                //Insertamos el mando

                MandoDB mando = new MandoDB();
                mando.GUID = controllerID;
                mando.Color = "Black";
                mando.Number = 1;


                await new MandoController().Insert(mando);

                // Runs only after both records are inserted. The label and Next button update
                // waits for it.
                await DoPare();

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    this.FindByName<Label>("lblSearching").Text = ResourceManagerHelper.GetTranslation("QuickTourPage_12", false);
                    InnerActivityIndicator.IsVisible = false;
                    NextVisible = true;
                });
            }
        }
    }

    private async Task DoPare()
    {
        // Waits three seconds before and three seconds after the "PARE" write, so the whole call
        // takes at least six seconds.
        await Task.Delay(3000);
        await BluetoothManager.Write("01", "PARE", "");
        await Task.Delay(3000);
    }
}
