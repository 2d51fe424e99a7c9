/*
 * Runs the garage screens end to end: the car list, the detail page, the filter popup, the delete
 * dialog, and the link wizard against the simulated control unit. The constructor empties the cars
 * table, builds CarsPage inside a NavigationPage on the platform thread, and keeps its view model.
 * Each test then acts inside PhonePlatform.Run and waits with AppPages.Until. Settle waits for the
 * navigation stack to reach a depth and reloads the list when back on the garage. Top returns the
 * topmost popup, or else the last page pushed. The linking test also fills BluetoothManager's sync
 * table from a message handler and clears it afterwards.
 */
using Evvilio.Clases;
using Evvilio.Host;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views;
using Mopups.Services;
using Plugin.BLE.Simulation;

namespace Evvilio.Tests;

// The garage as the flyout opens it (CarsPage in a navigation stack), with the link to the
// simulated control unit made once by TrackLink.
[Collection("App data")]
public class GarageTests : IClassFixture<TrackLink>
{
    /// <summary>
    /// xUnit shares this fixture across the class, so the link to the unit is made once. The tests
    /// use it to wait for the unit's reply.
    /// </summary>
    private readonly TrackLink link;
    private NavigationPage nav;
    private CarsViewModel vm;

    public GarageTests(TrackLink link)
    {
        this.link = link;
        AppPages.Install("evvilio-garage-");
        // The delete blocks with Wait because a constructor cannot await.
        new CarController().DeleteAll().Wait();
        // The page is built on the platform thread, and Settle() there also loads the list once
        // before the test body runs.
        PhonePlatform.Run(async () =>
        {
            var page = new CarsPage();
            nav = new NavigationPage(page);
            vm = (CarsViewModel)page.BindingContext;
            await Settle();
        });
    }

    // Waits for the navigation to settle at this depth; back on the garage, the list reloads
    // (the platform's Appearing, which a page without a window does not get).
    private async Task Settle(int depth = 1)
    {
        await AppPages.Until(() => nav.Navigation.NavigationStack.Count == depth);
        if (depth == 1)
            await vm.LoadData();
    }

    private List<string> Names() => vm.ListData.Select(c => c.Nombre).ToList();

    /// <summary>
    /// [^1] is the last page pushed. An open popup takes precedence over it, and the cast throws if
    /// the expected page is not on top.
    /// </summary>
    private T Top<T>() where T : Page => (T)(MopupService.Instance.PopupStack.LastOrDefault() ?? nav.Navigation.NavigationStack[^1]);

    [Fact]
    public void AddEditDelete()
    {
        PhonePlatform.Run(async () =>
        {
            vm.NewCommand.Execute(null);
            // NewCommand pushes the detail page, so the stack depth becomes 2.
            await Settle(2);
            var detail = (CarDetailViewModel)Top<CarDetailPage>().BindingContext;
            detail.Name = "Mustang";
            var page = Top<CarDetailPage>();
            // Maker and scale are chosen through the pickers rather than the view model. The
            // stored values checked below show the save takes them from there.
            page.FindByName<Picker>("pickerMaker").SelectedItem = "SCALEAUTO";
            page.FindByName<Picker>("pickerScale").SelectedItem = "1:24";
            detail.SaveCommand.Execute(null);
            // Saving pops back to depth 1, where Settle reloads the list that Names reads.
            await Settle();
        });
        var stored = new CarController().GetList().Result.Single();
        Assert.Equal(("Mustang", "SCALEAUTO", "1:24"), (stored.Nombre, stored.Maker, stored.Scale));
        Assert.Equal(new[] { "Mustang" }, Names());
        long id = vm.ListData[0].ID;

        PhonePlatform.Run(async () =>
        {
            // The ID comes from the reloaded list, so the edit opens the row that was just stored.
            vm.EditCarCommand.Execute(id);
            await Settle(2);
            var detail = (CarDetailViewModel)Top<CarDetailPage>().BindingContext;
            Assert.Equal("Mustang", detail.Name);
            detail.Name = "Shelby";
            detail.SaveCommand.Execute(null);
            await Settle();
        });
        Assert.Equal(new[] { "Shelby" }, Names());
        // The edit keeps what it did not change.
        Assert.Equal("SCALEAUTO", new CarController().GetList().Result.Single().Maker);

        PhonePlatform.Run(async () =>
        {
            vm.DeleteCommand.Execute(id);
            await AppPages.Until(() => Top<Page>() is CustomDialogPage);
            ((Button)((Grid)Top<CustomDialogPage>().FindByName("btnOK")).Children[1]).SendClicked();
            await AppPages.Until(() => Names().Count == 0);
        });
        Assert.Empty(Names());
        Assert.Empty(new CarController().GetList().Result);
    }

    [Fact]
    public void ALapSoundNeedsThePurchase()
    {
        // The test starts with the purchase off, which the refused save below depends on.
        Assert.False(PurchaseService.online);
        PhonePlatform.Run(async () =>
        {
            vm.NewCommand.Execute(null);
            await Settle(2);
            var page = Top<CarDetailPage>();
            var detail = (CarDetailViewModel)page.BindingContext;
            detail.Name = "Bocina";
            // Sound index 8 is refused while the purchase is off: a dialog opens and no row is
            // stored.
            page.FindByName<Picker>("pickerSound").SelectedIndex = 8;
            detail.SaveCommand.Execute(null);
            await AppPages.Until(() => Top<Page>() is CustomDialogPage);
            Assert.IsType<CustomDialogPage>(Top<Page>());
            // Closing every popup leaves the detail page open at depth 2, so the same view model
            // can try again.
            await MopupService.Instance.PopAllAsync();
            Assert.Empty(new CarController().GetList().Result);

            // Index 0 is accepted, so the save goes through and returns to the list.
            page.FindByName<Picker>("pickerSound").SelectedIndex = 0;
            detail.SaveCommand.Execute(null);
            await Settle();
            Assert.Equal(new[] { "Bocina" }, Names());
        });
    }

    [Fact]
    public void FilterNarrowsTheList()
    {
        var cars = new CarController();
        // Three cars over two brands and both kinds, so each filter step changes the expected
        // names.
        cars.Insert(new CarDB { Nombre = "Quattro", Brand = "AUDI", Digital = true }).Wait();
        cars.Insert(new CarDB { Nombre = "R8", Brand = "AUDI", Analogic = true }).Wait();
        cars.Insert(new CarDB { Nombre = "M3", Brand = "BMW", Digital = true }).Wait();
        PhonePlatform.Run(async () =>
        {
            // The list is loaded again because these rows were inserted after the constructor's
            // load.
            await vm.LoadData();
            Assert.Equal(3, vm.ListData.Count);

            // Brand AUDI, analogue cars left out.
            vm.FilterCommand.Execute(null);
            await AppPages.Until(() => Top<Page>() is CarFilterPage);
            var popup = Top<CarFilterPage>();
            var brand = popup.FindByName<Picker>("pickerBrand");
            brand.SelectedIndex = brand.Items.IndexOf("AUDI");
            // Picking AUDI drops M3, and one click on filterAnalogic drops the analogue R8, which
            // leaves only Quattro.
            popup.FindByName<Button>("filterAnalogic").SendClicked();
            popup.FindByName<Button>("btnOK").SendClicked();
            // The popup closing and the list being refiltered happen asynchronously, so both are
            // waited for.
            await AppPages.Until(() => MopupService.Instance.PopupStack.Count == 0 && Names().SequenceEqual(new[] { "Quattro" }));
            Assert.Equal(new[] { "Quattro" }, Names());

            // Cancel keeps the filter; "-" takes the brand off, and the chip back on.
            vm.FilterCommand.Execute(null);
            await AppPages.Until(() => Top<Page>() is CarFilterPage);
            // Reopening the popup still shows AUDI selected, so the filter is kept between
            // openings.
            Assert.Equal("AUDI", Top<CarFilterPage>().FindByName<Picker>("pickerBrand").SelectedItem);
            Top<CarFilterPage>().FindByName<Button>("btnCancel").SendClicked();
            await AppPages.Until(() => MopupService.Instance.PopupStack.Count == 0 && Names().SequenceEqual(new[] { "Quattro" }));
            Assert.Equal(new[] { "Quattro" }, Names());

            vm.FilterCommand.Execute(null);
            await AppPages.Until(() => Top<Page>() is CarFilterPage);
            popup = Top<CarFilterPage>();
            popup.FindByName<Picker>("pickerBrand").SelectedIndex = 0;
            // A second click on the same button switches the analogue filter back, and with brand
            // index 0 all three cars return.
            popup.FindByName<Button>("filterAnalogic").SendClicked();
            popup.FindByName<Button>("btnOK").SendClicked();
            await AppPages.Until(() => vm.ListData.Count == 3);
            Assert.Equal(3, vm.ListData.Count);
        });
    }

    [Fact]
    public void LinkThroughTheUnit_ThenUnlink()
    {
        var cars = new CarController();
        var car = new CarDB { Nombre = "Nuevo" };
        cars.Insert(car).Wait();
        // The unit's memory emptied first, so that a slot is free.
        BluetoothManager.Write("01", "MEMO", "").Wait();
        // A fixed pause gives the unit time to handle the MEMO write before the wizard starts.
        Thread.Sleep(500);

        // When the unit answers, its memory (as last read) already holds this car's hardware on
        // another car and this controller with a third car: both are to lose their link.
        var oldCar = new CarDB { Nombre = "Viejo", SyncID = "05" };
        var oldController = new CarDB { Nombre = "Otro", Sync = "HWOLD", SyncID = "06" };
        // Reacts only to the reply starting "&EMPA 0". It takes the text after the first comma,
        // removes commas and splits on '-'. For example, "&EMPA 0,AB-CD" gives car hardware "AB"
        // and controller "CD".
        EventHandler<string> unit = (s, msg) =>
        {
            if (!msg.StartsWith("&EMPA 0"))
                return;
            var ids = msg.Substring(msg.IndexOf(',') + 1).Replace(",", "").Split('-');
            oldCar.Sync = ids[0];
            // The rows are inserted only now, once the ids are known. Slot 05 holds the new car's
            // hardware on oldCar, and slot 06 holds the new controller on oldController.
            cars.Insert(oldCar).Wait();
            cars.Insert(oldController).Wait();
            BluetoothManager.AddSync(new SyncTable { SyncID = "05", CarID = ids[0], ControllerID = "X" });
            BluetoothManager.AddSync(new SyncTable { SyncID = "06", CarID = "HWOLD", ControllerID = ids[1] });
        };
        // The handler is added before the wizard starts and removed in finally, so later tests do
        // not receive it.
        BluetoothManager.OnBLMessage += unit;
        try
        {
            PhonePlatform.Run(async () =>
            {
                await vm.LoadData();
                vm.LinkCommand.Execute(car.ID);
                await AppPages.Until(() => Top<Page>() is LinkControllerPage);
                var wizard = Top<LinkControllerPage>().viewModel;
                // Two wizard steps, 100 ms apart, start the linking.
                wizard.StepsCommand.Execute(null);
                await Task.Delay(100);
                wizard.StepsCommand.Execute(null);
            });
            // Linking finishes only after the unit replies, so the test waits up to 10 seconds for
            // the car's SyncID to appear.
            Assert.True(link.WaitFor(() => !string.IsNullOrEmpty(cars.Get(car.ID).Result.SyncID), 10000));
            var linked = cars.Get(car.ID).Result;
            // The new car takes the hardware id and controller id the handler saw. Both older rows
            // that used them are marked obsolete, and the new car is not.
            Assert.Equal(oldCar.Sync, linked.Sync);
            Assert.StartsWith("0", linked.SyncID);
            Assert.Equal(BluetoothManager.syncTable.Single(t => t.SyncID == "06").ControllerID, linked.ControllerID);
            Assert.False(linked.ObsoletedLink);
            Assert.True(cars.Get(oldCar.ID).Result.ObsoletedLink);
            Assert.True(cars.Get(oldController.ID).Result.ObsoletedLink);

            PhonePlatform.Run(async () =>
            {
                // Popups are closed and the list is reloaded so that Linked reflects the stored
                // row.
                await MopupService.Instance.PopAllAsync();
                await vm.LoadData();
                Assert.True(vm.ListData.Single(c => c.ID == car.ID).Linked);
                vm.UnLinkCommand.Execute(car.ID);
                await AppPages.Until(() => !vm.ListData.Single(c => c.ID == car.ID).Linked);
                Assert.False(vm.ListData.Single(c => c.ID == car.ID).Linked);
            });
            var unlinked = cars.Get(car.ID).Result;
            // Unlinking clears all three link fields: SyncID, Sync and ControllerID.
            Assert.True(string.IsNullOrEmpty(unlinked.SyncID) && string.IsNullOrEmpty(unlinked.Sync) && string.IsNullOrEmpty(unlinked.ControllerID));
        }
        finally
        {
            BluetoothManager.OnBLMessage -= unit;
            // ClearSync empties the sync table the handler filled, so later tests start without
            // these entries.
            BluetoothManager.ClearSync();
        }
    }
}
