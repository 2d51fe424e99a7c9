/*
 * Tests the pages for circuits, controllers, the unit's slot memory, ghosts and custom tracks.
 * Each test instance uses its own data folder, and the shared TrackLink fixture keeps the
 * simulated unit linked and collects what it sends. Pages and view models are built on the main
 * thread. Popup click handlers and view-model lifecycle handlers are invoked through reflection,
 * because the pages have no window to raise them. Results are checked in three places: the unit's
 * acknowledgements in link.Messages, BluetoothManager's slot table, and the rows the controllers
 * return. The test that drops the link brings it back before it ends, so the fixture stays
 * connected for the others.
 */
using System.Reflection;
using Evvilio.Host;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views;
using Mopups.Services;
using Plugin.BLE.Simulation;

namespace Evvilio.Tests;

// Circuits (control units), controllers and ghosts, on the phone's main thread with a data folder of their own.
[Collection("App data")]
public class CircuitsTests : IClassFixture<TrackLink>
{
    /// <summary>
    /// The CarID and ControllerID of a free slot. The memory page lists such a slot as Libre.
    /// </summary>
    const string Free = "0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF";
    private readonly TrackLink link;

    public CircuitsTests(TrackLink link)
    {
        this.link = link;
        // Each test instance gets a fresh data folder, while the link stays shared.
        AppPages.Install("evvilio-circuits-");
    }

    [Fact]
    public async Task ANewControllerIsStoredWithItsNumber()
    {
        // The whole popup exchange runs on the main thread.
        PhonePlatform.Run(async () =>
        {
            var popup = new NewMandoControlPage("0X0A0B", false, 1);
            await MopupService.Instance.PushAsync(popup);
            popup.FindByName<Entry>("txtNumber").Text = "3";
            // Invokes the popup's private Save_Clicked handler, as a tap on Save would.
            Tap(popup, "Save_Clicked");
            // PopupClosedTask returns true once the popup has closed.
            Assert.True(await popup.PopupClosedTask);
        });
        var mando = await new MandoController().GetByGUID("0X0A0B");
        Assert.Equal(3, mando.Number);
        // No color was entered, so "Black" is the color the save stores.
        Assert.Equal("Black", mando.Color);
    }

    private static void Tap(Page popup, string handler) =>
        popup.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(popup, new object[] { null, EventArgs.Empty });

    [Fact]
    public async Task TheMemoryPageListsTheUnitsSlotsAndResetFreesThem()
    {
        // The car's Sync matches slot 01's CarID, which is how the memory page names the slot.
        var car = new CarDB { Nombre = "Memory car", Sync = "0X01", SyncID = "01", ControllerID = "0X02" };
        await new CarController().Insert(car);
        // The slots as the unit's PARE dump gives them: one linked, one free.
        BluetoothManager.ClearQueue();
        BluetoothManager.ClearSync();
        BluetoothManager.AddSync(new SyncTable { SyncID = "01", CarID = "0X01", ControllerID = "0X02" });
        BluetoothManager.AddSync(new SyncTable { SyncID = "02", CarID = Free, ControllerID = Free });
        TrackMemoryViewModel vm = null;
        PhonePlatform.Run(() =>
        {
            // The page is only built, not pushed. Its view model loads the slots on its own.
            vm = (TrackMemoryViewModel)new TrackMemoryPage().BindingContext;
            return Task.CompletedTask;
        });
        RaceScreen.Wait(() => vm.ListData.Count == 2 && !vm.IsBusy, "the slots");
        // The linked slot shows the car's name and the free slot shows none.
        Assert.Equal(new[] { "Memory car", null }, vm.ListData.Select(m => m.Nombre));
        Assert.Equal(new[] { false, true }, vm.ListData.Select(m => m.Libre));

        PhonePlatform.Run(async () =>
        {
            // Reset asks first: the OK handler is tapped on the dialog on top, then the test waits
            // up to 5 s for the unit's MEMO acknowledgement for slot 01.
            vm.ResetCommand.Execute(null);
            await AppPages.Until(() => MopupService.Instance.PopupStack.Count != 0);
            Tap(MopupService.Instance.PopupStack.Last(), "ButtonOK_Clicked");
            await AppPages.Until(() => link.Messages.Contains("&OK,[MEMO,01]\r\n"));
        });
        Assert.True(BluetoothManager.connected);
        Assert.Contains("&OK,[MEMO,01]\r\n", link.Messages);
        // After the reset every slot is free and the slot table is empty.
        Assert.All(vm.ListData, m => Assert.True(m.Libre));
        Assert.Empty(BluetoothManager.syncTable);
        var stored = await new CarController().Get(car.ID);
        // The stored car loses its Sync, SyncID and ControllerID.
        Assert.True(string.IsNullOrEmpty(stored.Sync) && string.IsNullOrEmpty(stored.SyncID) && string.IsNullOrEmpty(stored.ControllerID));
    }

    // The page's Appearing / Disappearing as the platform sends them (a page without a window gets none).
    private static void Lifecycle(object vm, string handler, Page page) =>
        vm.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vm, new object[] { page, EventArgs.Empty });

    // Searching from the circuits page finds the unit, stores it once however often it is found, and lists it connected.
    [Fact]
    public async Task AUnitFoundIsStoredOnceAndConnects()
    {
        var page = AppPages.Open(() => new CircuitsPage());
        var vm = (CircuitsViewModel)page.BindingContext;
        PhonePlatform.Run(() =>
        {
            // Appearing is raised before the searches and Disappearing in the finally block, so
            // the handlers run as a pair even when a wait fails.
            Lifecycle(vm, "Context_Appearing", page);
            return Task.CompletedTask;
        });
        string id = TrackUnit.Current.Id.ToString();
        try
        {
            // Two rounds of dropping the link and searching again. The unit is therefore found
            // twice.
            for (int i = 0; i < 2; i++)
            {
                BluetoothManager.Disconnect().Wait();
                Assert.True(link.WaitFor(() => !BluetoothManager.connected));
                AppPages.Execute(vm.NewCommand);
                RaceScreen.Wait(() => BluetoothManager.connected && vm.ListData.Any(c => c.Connected), "the unit listed connected");
                // Lets each round finish before the next disconnect.
                PhonePlatform.Settle(TimeSpan.FromSeconds(2));
            }
        }
        finally
        {
            PhonePlatform.Run(() =>
            {
                Lifecycle(vm, "Context_Disappearing", page);
                return Task.CompletedTask;
            });
        }
        // Two finds leave one stored row for the unit.
        Assert.Single((await new CircuitController().GetList()).Where(c => c.GUID == id));
        Assert.Equal(id, vm.ListData.Single(c => c.Connected).GUID);
    }

    // Unpaid, one ghost of each kind per circuit: a second is refused, the first of the other kind opens its training.
    [Fact]
    public async Task UnpaidOneGhostOfEachKind()
    {
        string guid = Guid.NewGuid().ToString();
        await new CircuitController().Insert(new CircuitDB { GUID = guid, Nombre = "Ghost track" });
        // The circuit already has one ordinary ghost.
        await new PhantomController().Insert(new PhantomDB { Nombre = "Ghost", circuitGUID = guid, speed = "50" });
        var page = AppPages.Open(() => new PhantomsPage(guid));
        var vm = (PhantomsViewModel)page.BindingContext;
        RaceScreen.Wait(() => vm.ListData.Count == 1 && !vm.IsBusy, "the ghost listed");
        // Purchases are offline, so the app counts as unpaid.
        Assert.False(PurchaseService.online);

        // A second ordinary ghost is refused with the premium text, and the ghost page stays on
        // top.
        AppPages.Execute(vm.TrainPhantomCommand);
        RaceScreen.Wait(() => AppPages.Dialog() != null, "the refusal");
        Assert.Equal(Evvilio.Helper.ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), AppPages.Dialog());
        AppPages.CloseDialogs();
        Assert.IsType<PhantomsPage>(page.Navigation.NavigationStack[^1]);

        // No safety ghost exists yet, so its training page opens without the premium refusal.
        AppPages.Execute(vm.TrainSecurityCommand);
        RaceScreen.Wait(() => page.Navigation.NavigationStack.Any(p => p is PhantomSecurityTrainingPage), "the security training");
        PhonePlatform.Settle(TimeSpan.FromSeconds(2));
        Assert.DoesNotContain(MopupService.Instance.PopupStack.OfType<CustomDialogPage>(), d => d.FindByName<Label>("lblMessage").Text == Evvilio.Helper.ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"));
        AppPages.CloseDialogs();
    }

    // Delete all on one circuit's ghost page takes that circuit's ghosts only.
    [Fact]
    public async Task DeleteAllKeepsTheOtherCircuitsGhosts()
    {
        string guid = Guid.NewGuid().ToString();
        await new CircuitController().Insert(new CircuitDB { GUID = guid, Nombre = "Ghost track" });
        await new PhantomController().Insert(new PhantomDB { Nombre = "Ghost", circuitGUID = guid, speed = "50" });
        // A ghost on another random circuit, which must survive the delete.
        await new PhantomController().Insert(new PhantomDB { Nombre = "Elsewhere", circuitGUID = Guid.NewGuid().ToString(), speed = "50" });
        var vm = (PhantomsViewModel)AppPages.Open(() => new PhantomsPage(guid)).BindingContext;
        RaceScreen.Wait(() => vm.ListData.Count == 1 && !vm.IsBusy, "the ghost listed");

        AppPages.Execute(vm.DeleteAllCommand);
        RaceScreen.Wait(() => AppPages.Dialog() != null, "the question");
        // Confirms the delete question through its OK handler.
        PhonePlatform.Run(() => { Tap(MopupService.Instance.PopupStack.Last(), "ButtonOK_Clicked"); return Task.CompletedTask; });
        RaceScreen.Wait(() => vm.ListData.Count == 0 && !vm.IsBusy, "the ghost gone");
        Assert.Equal("Elsewhere", Assert.Single(await new PhantomController().GetList()).Nombre);
    }

    // A circuit renamed (a name under five letters is refused) and deleted, which drops the unit's link.
    [Fact]
    public async Task ACircuitRenamedAndDeleted()
    {
        var circuit = new CircuitDB { GUID = Guid.NewGuid().ToString(), Nombre = "Old name" };
        await new CircuitController().Insert(circuit);
        var vm = (CircuitsViewModel)AppPages.Open(() => new CircuitsPage()).BindingContext;
        // The page is not shown, so the list is loaded by hand.
        PhonePlatform.Run(() => vm.LoadData());
        Page Top() => MopupService.Instance.PopupStack.LastOrDefault();

        // Editing by the circuit's ID opens the name editor as a popup.
        AppPages.Execute(vm.EditCircuitCommand, circuit.ID);
        RaceScreen.Wait(() => Top() is CircuitEditControlPage, "the name editor");
        var editor = Top();
        PhonePlatform.Run(async () =>
        {
            // "Abc" has three letters and is refused. The 100 ms delay leaves time for the refusal
            // dialog to show.
            editor.FindByName<Entry>("txtName").Text = "Abc";
            Tap(editor, "Button_Clicked");
            await Task.Delay(100);
        });
        Assert.Equal(Evvilio.Helper.ResourceManagerHelper.GetTranslation("General_NameTooShort"), AppPages.Dialog());
        PhonePlatform.Run(async () =>
        {
            // The refusal dialog is popped first, so the editor is on top again before the second
            // save.
            await MopupService.Instance.PopAsync();
            editor.FindByName<Entry>("txtName").Text = "Home track";
            Tap(editor, "Button_Clicked");
        });
        PhonePlatform.Settle(TimeSpan.FromSeconds(3));
        Assert.Equal("Home track", (await new CircuitController().Get(circuit.GUID)).Nombre);

        // Deleting asks General_DeleteAsk first. After OK, the row is gone and the unit's link
        // drops.
        AppPages.Execute(vm.DeleteCommand, circuit.ID);
        RaceScreen.Wait(() => AppPages.Dialog() == Evvilio.Helper.ResourceManagerHelper.GetTranslation("General_DeleteAsk"), "the question");
        PhonePlatform.Run(() => { Tap(Top(), "ButtonOK_Clicked"); return Task.CompletedTask; });
        PhonePlatform.Settle(TimeSpan.FromSeconds(3));
        Assert.Null(await new CircuitController().Get(circuit.GUID));
        Assert.True(link.WaitFor(() => !BluetoothManager.connected));
        RaceScreen.Wait(() => vm.ListData.All(c => c.ID != circuit.ID), "the circuit gone");
        // the unit back for the other tests
        BluetoothManager.autoconnect = true;
        await BluetoothManager.Connect();
        // Waits up to 10 s for the link to come back.
        Assert.True(link.WaitFor(() => BluetoothManager.connected, 10000));
        PhonePlatform.Settle(TimeSpan.FromSeconds(2));
    }

    // Training a ghost: the picked car takes the stepper's pace as a brake command, and finishing stores name and speed.
    [Fact]
    public async Task TrainingAGhostStoresItsNameAndSpeed()
    {
        await new CarController().Insert(new CarDB { Nombre = "Ghost car", Sync = "0X03", SyncID = "03", ControllerID = "0X04" });
        // The page's PhantomTrainingPage argument is null here.
        var page = AppPages.Open(() => new PhantomTrainingPage(null));
        var picker = page.FindByName<Picker>("CarPicker");
        // The picker's cars are filled in asynchronously.
        RaceScreen.Wait(() => picker.ItemsSource?.Count > 0, "the linked cars");
        BluetoothManager.ClearQueue();
        // Pending commands and collected messages are emptied, so the FRENO acknowledgement
        // checked below can only come from this training.
        while (link.Messages.TryDequeue(out _)) { }
        PhonePlatform.Run(async () =>
        {
            // Picks the car by its slot, not by its position in the list.
            picker.SelectedIndex = ((List<Car>)picker.ItemsSource).FindIndex(c => c.SyncID == "03");
            // A stepper value of 40 should produce the unit's FRENO acknowledgement for slot 03.
            // The same 40 is stored as the ghost's speed.
            page.FindByName<Stepper>("stepper").Value = 40;
            await AppPages.Until(() => link.Messages.Contains("&OK,[FRENO,03]\r\n"));
            // Finalize opens the name popup. Saving it closes the training page, which ends the
            // wait.
            page.FindByName<ToolbarItem>("buttonFinalize").Command.Execute(null);
            await AppPages.Until(() => MopupService.Instance.PopupStack.LastOrDefault() is PhantomEditControlPage);
            var popup = MopupService.Instance.PopupStack.Last();
            popup.FindByName<Entry>("txtName").Text = "Slow ghost";
            Tap(popup, "Save_Clicked");
            await AppPages.Until(() => !page.Navigation.NavigationStack.Contains(page));
        });
        AppPages.CloseDialogs();
        Assert.Contains("&OK,[FRENO,03]\r\n", link.Messages);
        var ghost = (await new PhantomController().GetList(TrackUnit.Current.Id.ToString())).Single(p => p.Nombre == "Slow ghost");
        // The speed is stored as the string "40".
        Assert.Equal("40", ghost.speed);
        Assert.False(ghost.IsSecurity);
    }

    // Training a safety car: a lane change pressed before the first lap start is ignored; the one
    // pressed after it is sent and stored as its offset from that start.
    [Fact]
    public async Task SafetyCarTrainingStoresTheLaneChangeOffsetFromTheLapStart()
    {
        await new CarController().Insert(new CarDB { Nombre = "Safety car", Sync = "0X05", SyncID = "05", ControllerID = "0X06" });
        var page = AppPages.Open(() => new PhantomSecurityTrainingPage(null));
        var picker = page.FindByName<Picker>("CarPicker");
        RaceScreen.Wait(() => picker.ItemsSource?.Count > 0, "the linked cars");
        // Closes any dialog the page opened, so the later popup checks see only the name popup.
        AppPages.CloseDialogs();
        PhonePlatform.Run(() =>
        {
            picker.SelectedIndex = ((List<Car>)picker.ItemsSource).FindIndex(c => c.SyncID == "05");
            return Task.CompletedTask;
        });
        void Press() => AppPages.Execute(page.FindByName<Button>("btnChangeLane").Command);
        // Counts the SILE acknowledgements for slot 05. Counting from before keeps earlier ones
        // out of the check.
        int Sent() => link.Messages.Count(m => m == "&OK,[SILE,05]\r\n");
        int before = Sent();
        // Pressed before any lap message, so nothing is sent.
        Press();
        // A lap message for slot 05 marks the start of the lap.
        TrackUnit.Current.Send("[05]&VUEL B 12,00\r\n");
        Assert.True(link.WaitFor(() => link.Messages.Contains("[05]&VUEL B 12,00\r\n")));
        // Waiting about a second makes the stored offset close to 1 s.
        Thread.Sleep(1000);
        Press();
        // Only the press after the lap start is acknowledged.
        Assert.True(link.WaitFor(() => Sent() == before + 1));
        PhonePlatform.Run(async () =>
        {
            page.FindByName<ToolbarItem>("buttonFinalize").Command.Execute(null);
            await AppPages.Until(() => MopupService.Instance.PopupStack.LastOrDefault() is PhantomEditControlPage);
            var popup = MopupService.Instance.PopupStack.Last();
            popup.FindByName<Entry>("txtName").Text = "Safety ghost";
            Tap(popup, "Save_Clicked");
            await AppPages.Until(() => !page.Navigation.NavigationStack.Contains(page));
        });
        Assert.Equal(before + 1, Sent());
        var ghost = (await new PhantomController().GetList(TrackUnit.Current.Id.ToString())).Single(p => p.Nombre == "Safety ghost");
        Assert.True(ghost.IsSecurity);
        // ChangeLine is stored in ticks (100 ns each, so 1 s is 10,000,000 ticks). After the
        // one-second wait, it must land between 0.5 s and 3 s.
        Assert.InRange(ghost.ChangeLine, TimeSpan.FromSeconds(0.5).Ticks, TimeSpan.FromSeconds(3).Ticks);
    }

    // A custom track from the tracks page: a save without a name is refused, then it is stored and
    // listed (TRACK_MODIFY), and an edit updates that same track.
    [Fact]
    public async Task ACustomTrackCreatedAndEdited()
    {
        var tracksPage = AppPages.Open(() => new TracksPage());
        var tracks = (TracksViewModel)tracksPage.BindingContext;
        AppPages.Execute(tracks.NewCommand);
        RaceScreen.Wait(() => tracksPage.Navigation.NavigationStack[^1] is NewTrackPage, "the track editor");
        var vm = (TrackEditViewModel)tracksPage.Navigation.NavigationStack[^1].BindingContext;
        // The first save has an empty name and only brings up a dialog.
        AppPages.Execute(vm.SaveCommand);
        PhonePlatform.Settle(TimeSpan.FromSeconds(2));
        Assert.NotNull(AppPages.Dialog());
        AppPages.CloseDialogs();
        vm.Name = "Kitchen oval";
        // Lenght is the property's name as the view model spells it.
        vm.Lenght = 7.5;
        AppPages.Execute(vm.SaveCommand);
        PhonePlatform.Settle(TimeSpan.FromSeconds(2));
        var track = (await new TrackController().GetList()).Single(t => t.Name == "Kitchen oval");
        Assert.Equal(7.5, track.Lenght);
        RaceScreen.Wait(() => tracks.ListTracks.Any(t => t.Name == "Kitchen oval"), "the track listed");

        // A second editor, opened on the stored track, starts with its name filled in.
        vm = (TrackEditViewModel)AppPages.Open(() => new TrackEditPage(track)).BindingContext;
        Assert.Equal("Kitchen oval", vm.Name);
        vm.Name = "Hall oval";
        AppPages.Execute(vm.SaveCommand);
        PhonePlatform.Settle(TimeSpan.FromSeconds(2));
        var stored = (await new TrackController().GetList()).Where(t => t.ID == track.ID).ToList();
        Assert.Equal("Hall oval", Assert.Single(stored).Name);
        // The same ID now holds the new name and no row keeps the old one, so the edit updated the
        // track instead of inserting another.
        Assert.DoesNotContain(await new TrackController().GetList(), t => t.Name == "Kitchen oval");
    }

    // A track chosen for the races on its info page: GetSelectedTrack gives it, the one chosen before loses it.
    [Fact]
    public async Task ChoosingATrackUnselectsTheOneBefore()
    {
        // Starts with another track already selected.
        var before = new TrackDB { Name = "Before", Selected = true };
        var chosen = new TrackDB { Name = "Chosen" };
        await new TrackController().Insert(before);
        await new TrackController().Insert(chosen);
        var tracksPage = AppPages.Open(() => new TracksPage());
        var tracks = (TracksViewModel)tracksPage.BindingContext;
        // The list is loaded by hand, because the page never appears.
        PhonePlatform.Run(() => tracks.LoadData());
        RaceScreen.Wait(() => tracks.ListTracks.Count == 2, "the tracks listed");
        // InfoCommand with the chosen track's ID pushes its info page.
        AppPages.Execute(tracks.InfoCommand, chosen.ID);
        RaceScreen.Wait(() => tracksPage.Navigation.NavigationStack[^1] is TrackInfoPage, "the info page");
        var info = tracksPage.Navigation.NavigationStack[^1];
        // IButton.Clicked raises the button's Clicked as a tap would, on the main thread.
        PhonePlatform.Run(() => { ((IButton)info.FindByName<Button>("btnSelect")).Clicked(); return Task.CompletedTask; });
        // Choosing the track pops the info page.
        RaceScreen.Wait(() => !tracksPage.Navigation.NavigationStack.Contains(info), "back on the list");
        Assert.Equal(chosen.ID, (await new TrackController().GetSelectedTrack()).ID);
        // The track chosen before is no longer selected.
        Assert.False((await new TrackController().GetList()).Single(t => t.ID == before.ID).Selected);
    }
}
