/*
 * Exercises the database controllers directly, one table at a time, each test against a fresh
 * folder handed to PhonePlatform.Install in the constructor and removed in Dispose. xUnit builds a
 * new instance of the class for every test, so each test gets its own Guid-named folder. The "App
 * data" collection makes xUnit run these classes one after another, not in parallel. The tests
 * insert rows, read them back through the controllers' lookups, and check what each lookup
 * includes, leaves out or returns as null.
 */
using System.Globalization;
using Evvilio.Host;
using Evvilio.Models.Database;

namespace Evvilio.Tests;

// Each test runs on an empty database of its own, in a temporary app-data folder.
[Collection("App data")]
public class DatabaseTests : IDisposable
{
    /// <summary>
    /// The Guid in "N" format (32 hex digits, no hyphens) makes the folder name unique to this test
    /// instance, so no test can see another test's rows.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "evvilio-db-" + Guid.NewGuid().ToString("N"));

    public DatabaseTests() => PhonePlatform.Install(folder);

    public void Dispose()
    {
        // IOException is swallowed so that a file still open at teardown does not fail a passing
        // test; in that case the temporary folder is left behind.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Config_FirstRunGivesUnsavedRow_DefaultsOverwriteTheOneRow()
    {
        var ctrl = new ConfigController();
        // On an empty database Get still returns an object, not null. Both first-time flags being
        // false shows it is not yet the default row.
        var first = await ctrl.Get();
        Assert.False(first.FirstTimeConfigured || first.FirstTimeConfiguredVersionControl);

        // SetDefaultConfig marks the version-control flag but leaves FirstTimeConfigured false,
        // and sets the tyre change to 6 seconds.
        await ctrl.SetDefaultConfig();
        var config = await ctrl.Get();
        Assert.True(config.FirstTimeConfiguredVersionControl);
        Assert.False(config.FirstTimeConfigured);
        // new CultureInfo throws on an unknown culture name, so this checks that the stored
        // default language is a valid name; the NotNull itself cannot fail.
        Assert.NotNull(new CultureInfo(config.Language));
        Assert.Equal(6, config.TyreChangeSeconds);

        // The row is changed (true, 12) and saved, and then the defaults are applied again.
        // Reading back 6 and false shows SetDefaultConfig overwrites the saved row rather than
        // only filling in a missing one.
        config.FirstTimeConfigured = true;
        config.TyreChangeSeconds = 12;
        await ctrl.Update(config);
        await ctrl.SetDefaultConfig();
        config = await ctrl.Get();
        Assert.Equal(6, config.TyreChangeSeconds);
        Assert.False(config.FirstTimeConfigured);

        // After DeleteAll leaves no row, SetDefaultConfig must create the row again.
        await ctrl.DeleteAll();
        await ctrl.SetDefaultConfig();
        Assert.True((await ctrl.Get()).FirstTimeConfiguredVersionControl);
    }

    [Fact]
    public void Config_ReadBlockingOnTheMainThread_AsTheAppStartDoes()
    {
        // App reads the settings with .Result on the main thread; the read must not wait for it.
        var read = Task.Run(() => PhonePlatform.Run(() =>
        {
            // Both the setup and the read block with Wait and .Result inside PhonePlatform.Run,
            // the same way the app start does.
            new ConfigController().SetDefaultConfig().Wait();
            return Task.FromResult(new ConfigController().Get().Result.Language);
        }));
        // The 20-second bound turns a hang into a failed assertion instead of a stuck test run.
        // Task.Run keeps the test thread free to apply that bound.
        Assert.True(read.Wait(TimeSpan.FromSeconds(20)));
        Assert.NotNull(read.Result);
    }

    [Fact]
    public async Task Cars_FoundByIdAndHardwareId_SyncListHoldsCurrentLinksOnly()
    {
        var ctrl = new CarController();
        // Sync is the hardware id that Get(string) searches. SyncID and ObsoletedLink decide
        // whether a car belongs in the sync list.
        var linked = new CarDB { Nombre = "A", Sync = "0X12", SyncID = "01", ControllerID = "0XAA" };
        await ctrl.Insert(linked);
        await ctrl.Insert(new CarDB { Nombre = "B" });
        // C has a link but ObsoletedLink is set, so GetSyncList must leave it out. B has no link
        // at all.
        await ctrl.Insert(new CarDB { Nombre = "C", Sync = "0X34", SyncID = "02", ObsoletedLink = true });

        Assert.Equal("A", (await ctrl.Get(linked.ID)).Nombre);
        // Get is overloaded: a string argument is matched against Sync and a long against ID.
        Assert.Equal(linked.ID, (await ctrl.Get("0X12")).ID);
        // An unknown hardware id and an unknown ID (99) both give null rather than throwing.
        Assert.Null(await ctrl.Get("0X99"));
        Assert.Null(await ctrl.Get(99L));

        // Only A qualifies, so Assert.Single checks the count and also returns A for the field
        // check.
        var synced = Assert.Single(await ctrl.GetSyncList());
        Assert.Equal(("A", "01"), (synced.Nombre, synced.SyncID));
    }

    [Fact]
    public async Task Assignments_GiveTheCarsDriver_UntilDeleted()
    {
        var cars = new CarController();
        var drivers = new DriverController();
        var ana = new DriverDB { Nombre = "ANABEL" };
        var bob = new DriverDB { Nombre = "BOBBY" };
        await drivers.Insert(ana);
        await drivers.Insert(bob);
        // No car with ID 5 is stored, so assignment rows hold plain ids and do not require the car
        // to exist.
        var assigned = new CarAssignedDB { CarID = 5, DriverID = ana.ID };
        await cars.InsertAssigment(assigned);

        assigned.DriverID = bob.ID;
        await cars.UpdateAssigment(assigned);
        // With a car id and "False", GetAssignedSyncList returns the driver now assigned to car 5;
        // BOBBY shows the update changed the row in place. Without arguments it returns the list,
        // which still holds one row.
        Assert.Equal("BOBBY", (await cars.GetAssignedSyncList(5, "False")).Nombre);
        Assert.Single(await cars.GetAssignedSyncList());

        await cars.DeleteAssigment(assigned);
        Assert.Null(await cars.GetAssignedSyncList(5, "False"));
    }

    [Fact]
    public async Task TrackTimes_FailedUploadsListedAsErrors_UntilDeletedByKey()
    {
        var ctrl = new TrackController();
        var track = new TrackDB { Name = "Oval", Lenght = 1200 };
        await ctrl.Insert(track);
        // Insert fills in a string ID on the track, and the times refer to it through TRACKID.
        Assert.False(string.IsNullOrEmpty(track.ID));

        // Only this time has Online set, and it is the one GetTrackTimesWithError must return.
        var failed = new TrackTimeDB { TRACKID = track.ID, Time = 4.2, Online = true };
        await ctrl.Insert(failed);
        await ctrl.Insert(new TrackTimeDB { TRACKID = track.ID, Time = 4.5 });
        await ctrl.Insert(new TrackTimeDB { TRACKID = "other", Time = 3.9 });

        // The count is 2 because the third time belongs to another track.
        Assert.Equal(2, (await ctrl.GetTrackTimes(track.ID)).Count);
        Assert.Equal(failed.ID, Assert.Single(await ctrl.GetTrackTimesWithError()).ID);

        // Delete gets a new object that carries only the ID, so the row is matched by its key and
        // not by its other fields.
        await ctrl.Delete(new TrackTimeDB { ID = failed.ID });
        Assert.Empty(await ctrl.GetTrackTimesWithError());
    }

    [Fact]
    public async Task Phantoms_ListedByCircuit()
    {
        var ctrl = new PhantomController();
        await ctrl.Insert(new PhantomDB { Nombre = "G1", circuitGUID = "c1", speed = "40" });
        await ctrl.Insert(new PhantomDB { Nombre = "G2", circuitGUID = "c2", speed = "60" });

        // With a circuit GUID, GetList returns only that circuit's phantoms; without one it
        // returns all of them.
        Assert.Equal("G1", Assert.Single(await ctrl.GetList("c1")).Nombre);
        Assert.Equal(2, (await ctrl.GetList()).Count);
    }

    [Fact]
    public async Task RaceConfig_StoredAndFoundByModeKey()
    {
        var ctrl = new RaceConfigController();
        // Mode is the lookup key: 50 before any insert, and 1 (never inserted), both give null.
        Assert.Null(await ctrl.Get(50));
        await ctrl.Insert(new RaceConfigDB { Mode = 50, Config = "{\"Minutes\":5}" });

        var row = await ctrl.Get(50);
        Assert.Equal("{\"Minutes\":5}", row.Config);
        row.Config = "{\"Minutes\":8}";
        await ctrl.Update(row);
        Assert.Equal("{\"Minutes\":8}", (await ctrl.Get(50)).Config);
        Assert.Null(await ctrl.Get(1));
    }

    [Fact]
    public async Task DeleteAll_RestartsIds_RestoredRowsKeepTheirs()
    {
        var cars = new CarController();
        var drivers = new DriverController();
        await cars.Insert(new CarDB());
        await cars.Insert(new CarDB());
        await drivers.Insert(new DriverDB());
        // Cars had ids 1 and 2 and the driver had 1. Getting (1, 1) after DeleteAll shows the id
        // counters restart instead of continuing at 3 and 2.
        await cars.DeleteAll();
        await drivers.DeleteAll();

        var car = new CarDB();
        var driver = new DriverDB();
        await cars.Insert(car);
        await drivers.Insert(driver);
        Assert.Equal((1L, 1L), (car.ID, driver.ID));

        // A row inserted with its ID already set (7) keeps that ID instead of receiving the next
        // number.
        await cars.Insert(new CarDB { ID = 7, Nombre = "restored" });
        Assert.Equal("restored", (await cars.Get(7L)).Nombre);
    }

    [Fact]
    public async Task Yeelight_UpdateWithoutId_ChangesTheBulbsEffectForThatEvent()
    {
        var ctrl = new YeelightController();
        await ctrl.Insert(new YeelightDB { InternalID = "bulb", Trigger = "Start", Effect = "Flash" });
        await ctrl.Insert(new YeelightDB { InternalID = "bulb", Trigger = "Finish", Effect = "Flash" });

        // This Update has no ID. The row changed is the one matching both InternalID and Trigger,
        // so Start becomes Pulse while Finish stays Flash.
        await ctrl.Update(new YeelightDB { InternalID = "bulb", Trigger = "Start", Effect = "Pulse" });

        Assert.Equal("Pulse", (await ctrl.FindEffect("bulb", "Start")).Effect);
        Assert.Equal("Flash", (await ctrl.FindEffect("bulb", "Finish")).Effect);
        // A trigger with no row gives null.
        Assert.Null(await ctrl.FindEffect("bulb", "Pit"));
    }

    [Fact]
    public async Task Widgets_SetActiveLeavesOneActiveProfile()
    {
        var ctrl = new WidgetController();
        var first = new WidgetProfileDB { Name = "Default", Active = true };
        var second = new WidgetProfileDB { Name = "Mine" };
        await ctrl.Insert(first);
        await ctrl.Insert(second);

        // SetActive must also clear Active on the first profile. Assert.Single with the predicate
        // fails if both profiles stay active.
        await ctrl.SetActive(second, true);

        Assert.Equal("Mine", Assert.Single(await ctrl.GetList(), d => d.Active).Name);
    }
}
