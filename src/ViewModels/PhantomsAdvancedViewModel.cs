/*
 * Lists the phantoms stored for one circuit and lets the page edit one, delete one, delete all, or
 * start training a new one. The circuit is looked up by GUID in the constructor. Every refresh
 * goes through LoadData, which rebuilds ListData from PhantomController and sets Data to true when
 * the circuit has no phantoms. Refreshes happen when the page appears and after each change.
 * IsBusy guards LoadData, so a call made while a load is running returns without reloading.
 */
using Mopups.Services;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.Views;

namespace Evvilio.ViewModels;
public class PhantomsAdvancedViewModel : BaseViewModel<PhantomDB>
{
    public Command LoadItemsCommand { get; set; }
    public Command EditCommand { get; set; }
    public Command DeleteCommand { get; set; }
    public Command TrainPhantomCommand { get; set; }
    public Command DeleteAllCommand { get; set; }
    private ContentPage Context;
    private CircuitDB circuitDB;

    public PhantomsAdvancedViewModel(ContentPage context, string GUID)
    {
        Context = context;
        Data = true;
        // The circuit is fetched once and blocks until it arrives; its GUID keys every later list
        // query, including the delete-all loop.
        circuitDB = new CircuitController().Get(GUID).Result;

        LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        EditCommand = new Command<long>(async (id) => await _EditCommand(id));
        DeleteCommand = new Command<long>(async (id) => await _DeleteCommand(id));
        TrainPhantomCommand = new Command(async () => await _TrainPhantomCommand());
        DeleteAllCommand = new Command(async () => await _DeleteAllCommand());

        // Reloading on every Appearing refreshes the list when the user comes back from a training
        // page.
        Context.Appearing += Context_Appearing;
        BluetoothManager.ClearQueue();
    }

    void Context_Appearing(object sender, EventArgs e)
    {
        // The reload is queued on the UI thread because LoadData clears and refills ListData.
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
        // A second call during a load returns at once rather than waiting, so its caller may still
        // see the list being built.
        if (IsBusy) return;

        IsBusy = true;

        try
        {
            // The list is cleared before the query, so if GetList throws, ListData stays empty
            // while Data keeps its previous value.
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
            // The store is queried again rather than using ListData, so phantoms of this circuit
            // that were not yet shown are deleted too.
            foreach (var p in await ctrl.GetList(circuitDB.GUID.ToString()))
                await ctrl.Delete(p);
            await LoadData();
        }
    }

    private async Task _EditCommand(long ID)
    {
        // First throws if no loaded item has this ID. PushAsync returns once the page is shown, so
        // the reload below does not wait for editing to end.
        await Context.Navigation.PushAsync(new PhantomTrainingPage(ListData.Where(d => d.ID == ID).First()));
        await LoadData();
    }

    private async Task _DeleteCommand(long ID)
    {
        await new PhantomController().Delete(ListData.Where(d => d.ID == ID).First());
        await LoadData();
    }
    private async Task _TrainPhantomCommand()
    {
        await Context.Navigation.PushAsync(new PhantomTrainingPage(null));
    }
}
