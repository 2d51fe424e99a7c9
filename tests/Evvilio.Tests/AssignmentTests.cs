/*
 * Tests the car tuning page and the two car-assignment pages, digital and analog, through their
 * view models on the phone platform. The constructor installs a fresh data folder and stores two
 * cars, in slots 01 and 02. Tests then add drivers, ghosts or a third car. Commands run on the
 * main thread through AppPages.Execute, and Wait then polls until the view model, the database or
 * a MessagingCenter message shows the result.
 */
using Evvilio.Host;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views;
using Plugin.BLE.Simulation;

namespace Evvilio.Tests;

// Tuning and assignment pages over two synced cars, linked to the simulated control unit.
[Collection("App data")]
public class AssignmentTests
{
    /// <summary>
    /// The cars the constructor stores, in slot order. Tests read their IDs after Insert, and one
    /// test appends a third car.
    /// </summary>
    readonly List<CarDB> cars = new();

    public AssignmentTests()
    {
        // A fresh folder for each test instance, so each test starts with only these two cars.
        AppPages.Install("evvilio-assign-");
        foreach (var slot in new[] { "01", "02" })
        {
            var car = new CarDB { Nombre = "Car " + slot, Sync = "HW" + slot, SyncID = slot, SpeedLimit = 90 };
            new CarController().Insert(car).Wait();
            cars.Add(car);
        }
    }

    /// <summary>
    /// Polls through RaceScreen.Wait. The label names what is awaited.
    /// </summary>
    static void Wait(Func<bool> done, string what) => RaceScreen.Wait(done, what);

    CarTunningViewModel OpenTuning()
    {
        BluetoothManager.Start().Wait();
        // The simulated unit is linked by its Id before the page opens, and the helper waits until
        // the link is up.
        BluetoothManager.ButtonConnect(TrackUnit.Current.Id).Wait();
        Wait(() => BluetoothManager.connected, "the link");
        // The page is built and pushed on the main thread. Its BindingContext is the view model
        // under test.
        var vm = (CarTunningViewModel)AppPages.Open(() => new CarTunningPage()).BindingContext;
        AppPages.Execute(vm.LoadItemsCommand);
        // Waits until every stored car is listed and the load has finished, so the commands act on
        // a full list.
        Wait(() => vm.ListData.Count == cars.Count && !vm.IsBusy, "the cars");
        return vm;
    }

    [Fact]
    public async Task Tuning_SaveStoresEachCar_AndAnnouncesEachToTheRace()
    {
        var announced = new List<CarDB>();
        // Each message carries the CarDB that was saved. The subscriber key is the test instance.
        MessagingCenter.Subscribe<CarDB>(this, "CHANGE_TUNNING", c => announced.Add(c));
        var vm = OpenTuning();
        Car first = vm.ListData.Single(c => c.ID == cars[0].ID);
        (first.SpeedLimit, first.Brake, first.FuelTank, first.Light, first.TyreS3) = (70, 40, 75, true, 2);

        AppPages.Execute(vm.SaveCommand);

        // Two announcements are expected, one per car, including the car that was not changed.
        Wait(() => announced.Count == 2, "CHANGE_TUNNING");
        var stored = await new CarController().Get(cars[0].ID);
        // The tuning values are stored and Sync "HW01" is kept.
        Assert.Equal((70, 40, 75, true, 2, "HW01"), (stored.SpeedLimit, stored.Brake, stored.FuelTank, stored.Light, stored.TyreS3, stored.Sync));
        Assert.Equal(70, announced.Single(c => c.ID == cars[0].ID).SpeedLimit);
    }

    [Fact]
    public async Task Tuning_TwoSafetyCarGhostsAreRefused_OneIsStored()
    {
        // A safety-car ghost on the simulated unit's circuit.
        await new PhantomController().Insert(new PhantomDB { Nombre = "SC", speed = "40", IsSecurity = true, circuitGUID = TrackUnit.Current.Id.ToString() });
        var vm = OpenTuning();
        // The ghost list is expected to have two entries, with one ghost stored. Index 1 is the
        // entry the cars pick below.
        Wait(() => vm.ListPhantoms.Count == 2, "the ghosts");
        // Both cars are set to the same safety ghost.
        foreach (var car in vm.ListData)
            (car.Phantom, car.SelectedPhantomIndex) = (true, 1);

        AppPages.Execute(vm.SaveCommand);
        Wait(() => AppPages.Dialog() != null, "the refusal");
        Assert.Equal(Evvilio.Helper.ResourceManagerHelper.GetTranslation("CarTunningPage_14"), AppPages.Dialog());
        // The refusal stops the save: the first car is still not a ghost.
        Assert.False((await new CarController().Get(cars[0].ID)).Phantom);
        AppPages.CloseDialogs();

        // Moving the second car back to index 0 leaves only one safety ghost in use, so this save
        // goes through.
        vm.ListData[1].SelectedPhantomIndex = 0;
        AppPages.Execute(vm.SaveCommand);
        Wait(() => AppPages.Dialog() != null, "the save");
        var stored = (await new CarController().GetList()).OrderBy(c => c.ID).ToList();
        // Only the first car is stored as a ghost, with the PhantomID of the list entry it picked.
        Assert.Equal((true, vm.ListPhantoms[1].ID), (stored[0].Phantom, stored[0].PhantomID));
        Assert.False(stored[1].Phantom);
    }

    [Fact]
    public async Task Tuning_ASafetyGhostLeftOnACarThatIsNoGhostIsNotCounted()
    {
        // A third car in slot 03. It is appended to cars, so OpenTuning waits for three cars.
        var third = new CarDB { Nombre = "Car 03", Sync = "HW03", SyncID = "03", SpeedLimit = 90 };
        await new CarController().Insert(third);
        cars.Add(third);
        await new PhantomController().Insert(new PhantomDB { Nombre = "SC", speed = "40", IsSecurity = true, circuitGUID = TrackUnit.Current.Id.ToString() });
        await new PhantomController().Insert(new PhantomDB { Nombre = "Ghost", speed = "50", circuitGUID = TrackUnit.Current.Id.ToString() });
        var vm = OpenTuning();
        // Three entries with two ghosts stored: the safety car at index 1 and the ordinary ghost
        // at index 2.
        Wait(() => vm.ListPhantoms.Count == 3, "the ghosts");
        var list = vm.ListData.OrderBy(c => c.ID).ToList();
        (list[0].Phantom, list[0].SelectedPhantomIndex) = (true, 1);
        (list[1].Phantom, list[1].SelectedPhantomIndex) = (true, 2);
        (list[2].Phantom, list[2].SelectedPhantomIndex) = (false, 1);

        // The third car still points at the safety ghost but has Phantom off. It is not counted,
        // so the save answers with General_ApplyChanges instead of the refusal.
        AppPages.Execute(vm.SaveCommand);
        Wait(() => AppPages.Dialog() != null, "the save");
        Assert.Equal(Evvilio.Helper.ResourceManagerHelper.GetTranslation("General_ApplyChanges"), AppPages.Dialog());
        Assert.True((await new CarController().Get(cars[0].ID)).Phantom);
    }

    [Fact]
    public async Task Assignment_AssignReassignAndTakenDriverConflict()
    {
        foreach (var name in new[] { "ALONSO", "SAINZ" })
            await new DriverController().Insert(new DriverDB { Nombre = name, Alias = name[..3] });
        var removed = new List<long>();
        MessagingCenter.Subscribe<CarDB>(this, "REMOVE_RACINGCAR", c => removed.Add(c.ID));
        var vm = (CarAssigmentViewModel)AppPages.Open(() => new CarAssigmentPage()).BindingContext;
        // DriverList holds three entries for two stored drivers: the empty entry at index 0, as
        // the refresh test shows, then the drivers.
        Wait(() => vm.ListData.Count == 2 && vm.DriverList.Count == 3 && !vm.IsBusy, "the cars");

        // Follows the picker's order of events: focus, a new index, then the selection command
        // with the car's ID.
        void Choose(Car car, int index)
        {
            AppPages.Execute(vm.DriverFocusedCommand);
            car.AssignedIndex = index;
            AppPages.Execute(vm.SelectedDriverCommand, car.ID);
        }
        Car first = vm.ListData[0], second = vm.ListData[1];

        Choose(first, 1);
        // Each accepted assignment sends one REMOVE_RACINGCAR for the car.
        Wait(() => removed.Count == 1, "the first assignment");
        Choose(first, 2);
        Wait(() => removed.Count == 2, "the reassignment");
        // Reassigning replaces the car's row instead of adding a second one.
        var row = Assert.Single(await new CarController().GetAssignedSyncList());
        Assert.Equal((first.ID, vm.DriverList[2].ID), (row.CarID, row.DriverID));

        // The second car picks the driver the first car already holds.
        Choose(second, 2);
        Wait(() => AppPages.Dialog() != null, "the conflict");
        Assert.Equal(Evvilio.Helper.ResourceManagerHelper.GetTranslation("CarAssigment_05"), AppPages.Dialog());
        // The conflict puts the picker back to 0, stores no row and sends no REMOVE_RACINGCAR for
        // the second car.
        Assert.Equal(0, second.AssignedIndex);
        Assert.Single(await new CarController().GetAssignedSyncList());
        Assert.Equal(new[] { first.ID, first.ID }, removed);
    }

    [Fact]
    public void Assignment_ARefreshListsEachDriverOnce()
    {
        new DriverController().Insert(new DriverDB { Nombre = "ALONSO", Alias = "ALO" }).Wait();
        var vm = (CarAssigmentViewModel)AppPages.Open(() => new CarAssigmentPage()).BindingContext;
        Wait(() => vm.ListData.Count == 2 && vm.DriverList.Count == 2 && !vm.IsBusy, "the cars");

        // LoadItemsCommand runs a second time over an already loaded list.
        AppPages.Execute(vm.LoadItemsCommand);
        Wait(() => vm.ListData.Count == 2 && !vm.IsBusy, "the cars again");
        // After the refresh, the list still has the empty entry and one ALONSO, with no
        // duplicates.
        Assert.Equal(new[] { "", "ALONSO" }, vm.DriverList.Select(d => d.Nombre));
    }

    [Fact]
    public async Task Analog_EachLanesDriverAndCarAreStored_AndShownAgain()
    {
        await new DriverController().Insert(new DriverDB { Nombre = "ALONSO", Alias = "ALO" });
        CarAssigmentAnalogicViewModel Open()
        {
            var page = (CarAssigmentAnalogicViewModel)AppPages.Open(() => new CarAssigmentAnalogicPage()).BindingContext;
            // Two lanes. CarList holds three entries: index 0 and then the two stored cars.
            Wait(() => page.ListData.Count == 2 && page.CarList.Count == 3 && !page.IsBusy, "the lanes");
            return page;
        }
        var vm = Open();
        // The second lane.
        var lane = vm.ListData[1];

        AppPages.Execute(vm.DriverFocusedCommand);
        lane.DriverAssignedIndex = 1;
        AppPages.Execute(vm.SelectedDriverCommand, lane.ID);
        // The driver's row is waited for before the car is picked, so the two selections are
        // stored one after the other.
        Wait(() => new CarController().GetAssignedSyncList().Result.Any(a => a.DriverID == vm.DriverList[1].ID), "the driver stored");
        AppPages.Execute(vm.CarFocusedCommand);
        // Car index 2 is the second stored car, which is cars[1].
        lane.CarAssignedIndex = 2;
        AppPages.Execute(vm.SelectedCarCommand, lane.ID);

        Wait(() => new CarController().GetAssignedSyncList().Result.Any(a => a.CarID == cars[1].ID), "the lane stored");
        var row = Assert.Single(await new CarController().GetAssignedSyncList());
        // One row holds both picks, and its ID is 2.
        Assert.Equal((2L, vm.DriverList[1].ID, cars[1].ID), (row.ID, row.DriverID, row.CarID));
        // A newly opened page rebuilds the indices from the stored row: the first lane shows
        // nothing, and the second shows driver 1 and car 2.
        vm = Open();
        Assert.Equal((0, 0, 1, 2), (vm.ListData[0].DriverAssignedIndex, vm.ListData[0].CarAssignedIndex, vm.ListData[1].DriverAssignedIndex, vm.ListData[1].CarAssignedIndex));
    }
}
