/*
 * Manages the phantoms of one circuit, which come in two kinds, ordinary and security, marked by
 * IsSecurity. LoadData rebuilds ListData from PhantomController and sets Data to true when the
 * list is empty. It runs whenever the page appears and after each delete. The constructor fills
 * the page's navigation bar with two training actions and a delete-all action. Training a second
 * phantom of either kind is blocked with a dialog while PurchaseService.online is false. Speed
 * edits made in the list are written back to the store one phantom at a time.
 */
using Mopups.Services;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using SyneDex.Entities;
using System.Collections.ObjectModel;

namespace Evvilio.ViewModels;
public class PhantomsViewModel : BaseViewModel<PhantomDB>
{
    public Command LoadItemsCommand { get; set; }
    public Command EditCommand { get; set; }
    public Command DeleteCommand { get; set; }
    public Command TrainPhantomCommand { get; set; }
    public Command TrainSecurityCommand { get; set; }
    public Command DeleteAllCommand { get; set; }
    public Command SpeedChangedCommand { get; set; }
    private ContentPage Context;
    private CircuitDB circuitDB;

    public PhantomsViewModel(ContentPage context, string GUID)
    {
        Context = context;
        Data = true;
        circuitDB = new CircuitController().Get(GUID).Result;

        LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        EditCommand = new Command<long>(async (id) => await _EditCommand(id));
        DeleteCommand = new Command<long>(async (id) => await _DeleteCommand(id));
        TrainPhantomCommand = new Command(async () => await _TrainPhantomCommand());
        TrainSecurityCommand = new Command(async () => await _TrainSecurityCommand());
        DeleteAllCommand = new Command(async () => await _DeleteAllCommand());
        // The parameter is the phantom's ID, not the new speed; the speed is read later from the
        // matching item in ListData.
        SpeedChangedCommand = new Command<long>(async (value) => await _SpeedChangedCommand(value));

        // FindByName returns null when the page has no element named CustomNavigation, and
        // Initialize would then throw.
        CustomNavigationBar CustomNavigation = Context.FindByName<CustomNavigationBar>("CustomNavigation");
        // The entries bind to the commands created above, so those assignments must come first.
        ObservableCollection<NavigationBarCommand> commands = new ObservableCollection<NavigationBarCommand>
        {
            new NavigationBarCommand() { Icon = "navadd", Text = Helper.ResourceManagerHelper.GetTranslation("PhantomsPage_0"), Command = TrainPhantomCommand },
            new NavigationBarCommand() { Icon = "navadd", Text = Helper.ResourceManagerHelper.GetTranslation("PhantomsPage_1"), Command = TrainSecurityCommand },
            new NavigationBarCommand() { Icon = "navsave", Text = Helper.ResourceManagerHelper.GetTranslation("CarsPage_RemoveAll"), Command = DeleteAllCommand }
        };
        CustomNavigation.Initialize(true, "IA", commands);
        Context.Appearing += Context_Appearing;
        BluetoothManager.ClearQueue();
    }

    void Context_Appearing(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await ExecuteLoadItemsCommand();
        });
    }

    protected override async Task ExecuteLoadItemsCommand()
    {
        try
        {
            await LoadData();
        }
        catch (Exception ex)
        {
        }
    }

    public async Task LoadData()
    {
        // Overlapping calls, such as Appearing firing during a delete's reload, return here
        // without reloading.
        if (IsBusy) return;

        IsBusy = true;

        try
        {
            // If GetList throws, ListData is left empty and Data keeps its previous value.
            ListData.Clear();
            List<PhantomDB> items = new List<PhantomDB>();

            PhantomController ctrl = new PhantomController();
            items = await ctrl.GetList(circuitDB.GUID.ToString());

            //Main Data
            if (items.Count() > 0)
                Data = false;
            else
                Data = true;

            foreach (var c in items)
                ListData.Add(c);
        }
        catch (Exception ex)
        {
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task _DeleteAllCommand()
    {
        CustomDialogPage popup = new CustomDialogPage(Helper.ResourceManagerHelper.GetTranslation("CarPage_DeleteTitle"), Helper.ResourceManagerHelper.GetTranslation("PhantomsPage_3"), true, true);
        await MopupService.Instance.PushAsync(popup);

        var result = await popup.PopupClosedTask;
        if (result)
        {
            PhantomController ctrl = new PhantomController();
            // The list is queried fresh from the store, so every phantom of the circuit goes,
            // including any not yet loaded into ListData.
            foreach (var p in await ctrl.GetList(circuitDB.GUID.ToString()))
                await ctrl.Delete(p);
            await LoadData();
        }
    }

    private async Task _EditCommand(long ID)
    {
        PhantomDB current = ListData.Where(d => d.ID == ID).First();

        // IsSecurity decides which training page edits the item; First throws if the ID is not in
        // ListData.
        if (current.IsSecurity)
            await Context.Navigation.PushAsync(new PhantomSecurityTrainingPage(current));
        else
            await Context.Navigation.PushAsync(new PhantomTrainingPage(current));

        // PushAsync completes once the page is shown, so this reload runs immediately; the
        // Appearing handler reloads again on return.
        await LoadData();
    }

    private async Task _DeleteCommand(long ID)
    {
        await new PhantomController().Delete(ListData.Where(d => d.ID == ID).First());
        await LoadData();
    }

    private async Task _TrainPhantomCommand()
    {
        // Only ordinary phantoms are counted. With one loaded and PurchaseService.online false, 1
        // >= 1 holds, so the dialog is shown and no page opens. With none loaded, training starts.
        if (ListData.Where(d => d.IsSecurity == false).Count() >= 1 && !PurchaseService.online)
        {
            await MopupService.Instance.PushAsync(new CustomDialogPage(Helper.ResourceManagerHelper.GetTranslation("General_PremiumError"), Helper.ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), false, true));
            return;
        }

        await Context.Navigation.PushAsync(new PhantomTrainingPage(null));
    }

    private async Task _TrainSecurityCommand()
    {
        // This check counts only security phantoms, so while PurchaseService.online is false one
        // phantom of each kind can still be trained.
        if (ListData.Where(d => d.IsSecurity == true).Count() >= 1 && !PurchaseService.online)
        {
            await MopupService.Instance.PushAsync(new CustomDialogPage(Helper.ResourceManagerHelper.GetTranslation("General_PremiumError"), Helper.ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), false, true));
            return;
        }

        await Context.Navigation.PushAsync(new PhantomSecurityTrainingPage(null));
    }

    protected async Task _SpeedChangedCommand(long ID)
    {
        try
        {
            // If no loaded item has this ID, carInList is null and reading its speed throws, so
            // the catch skips the save.
            PhantomDB carInList = ListData.Where(d => d.ID == ID).FirstOrDefault();

            PhantomController ctrl = new PhantomController();
            // The stored record is reloaded and only its speed replaced, so its other fields keep
            // their stored values, not those of the list copy.
            var carDB = await ctrl.Get(ID);
            carDB.speed = carInList.speed;
            await ctrl.Update(carDB);
        }
        catch (Exception ex)
        {
        }
    }
}
