/*
 * Drives the driver create, edit and list pages through their view models. AppPages opens the
 * pages and runs their commands, and RaceScreen.Wait polls until the asynchronous result shows up.
 * Rows are seeded through DriverController. Results are then read back from the database, from the
 * USER_CREATED message on MessagingCenter, or from the dialog text that AppPages.Dialog returns.
 * Fill sets every field of the create form, so each test changes only the value it is checking.
 */
using Evvilio.Host;
using Evvilio.Models.Database;
using Evvilio.ViewModels;
using Evvilio.Views;

namespace Evvilio.Tests;

// The driver pages on the phone's main thread, each test on an empty database of its own.
[Collection("App data")]
public class DriversTests
{
    public DriversTests() => AppPages.Install("evvilio-drivers-");

    static void Wait(Func<bool> done, string what) => RaceScreen.Wait(done, what);

    /// <summary>
    /// The comparison is exact and case-sensitive, so callers pass the upper-cased name.
    /// SingleOrDefault gives null when no driver matches and throws if two do.
    /// </summary>
    static async Task<DriverDB> Stored(string name) => (await new DriverController().GetList()).SingleOrDefault(d => d.Nombre == name);

    static DriverCreatePage Fill(DriverDB driver, string name, string alias, int dorsal, string color)
    {
        var page = AppPages.Open(() => new DriverCreatePage(driver));
        // The fields are set on the bound DriverDB directly, not through the page's controls.
        // Junior is always set to false and JuniorBox to true.
        var data = (DriverDB)((DriverCreateViewModel)page.BindingContext).Data;
        (data.Nombre, data.Alias, data.Dorsal, data.Color, data.Junior, data.JuniorBox) = (name, alias, dorsal, color, false, true);
        return page;
    }

    [Fact]
    public async Task Create_StoresTheDriverUpperCased_AnnouncesIt_AndCloses()
    {
        DriverDB announced = null;
        MessagingCenter.Subscribe<DriverDB>(this, "USER_CREATED", d => announced = d);

        // A null driver means a new entry. The mixed-case "Fernando" and lower-case "alo" let the
        // test check that saving upper-cases the name and alias.
        var page = Fill(null, "Fernando", "alo", 14, "Blue");
        AppPages.Execute(((DriverCreateViewModel)page.BindingContext).CreateCommand);

        // Saving finishes asynchronously, so the test waits for the USER_CREATED message before
        // reading the row.
        Wait(() => announced != null, "USER_CREATED");
        var driver = await Stored("FERNANDO");
        // JuniorBox is stored as false even though Fill set it to true.
        Assert.Equal(("ALO", 14, "Blue", false), (driver.Alias, driver.Dorsal, driver.Color, driver.JuniorBox));
        // The page counts as closed when it is no longer the navigation's current page. Without a
        // NavigationPage parent the expression is null as well.
        Assert.Null(page.Parent is NavigationPage nav ? nav.CurrentPage as DriverCreatePage : null);
    }

    [Fact]
    public async Task Save_RefusesShortNameBadAliasTakenNumberOrColour_WithTheirMessages()
    {
        // The seeded SAINZ holds number 55 and colour Red, which two of the cases below reuse.
        await new DriverController().Insert(new DriverDB { Nombre = "SAINZ", Alias = "SAI", Dorsal = 55, Color = "Red" });

        // Each case breaks one rule and gives the resource key of the message it expects: a
        // four-letter name, a two-letter alias, SAINZ's number 55, and SAINZ's colour Red.
        foreach (var (name, alias, dorsal, color, key) in new[]
        {
            ("ALON", "ALO", 14, "Blue", "DriverCreateViewModel_0"),
            ("ALONSO", "AL", 14, "Blue", "DriverCreateViewModel_1"),
            ("ALONSO", "ALO", 55, "Blue", "DriverCreateViewModel_4"),
            ("ALONSO", "ALO", 14, "Red", "DriverCreateViewModel_5"),
        })
        {
            var page = Fill(null, name, alias, dorsal, color);
            AppPages.Execute(((DriverCreateViewModel)page.BindingContext).CreateCommand);
            Wait(() => AppPages.Dialog() != null, key);
            Assert.Equal(Evvilio.Helper.ResourceManagerHelper.GetTranslation(key), AppPages.Dialog());
            // The dialog is closed so that the next case's wait does not find this one still open.
            AppPages.CloseDialogs();
        }
        // Only the seeded row remains, so no refused case was stored.
        Assert.Single(await new DriverController().GetList());
    }

    [Fact]
    public async Task Edit_KeepsItsOwnNameNumberAndColour_UpdatesTheRow()
    {
        var driver = new DriverDB { Nombre = "SAINZ", Alias = "SAI", Dorsal = 55, Color = "Red" };
        await new DriverController().Insert(driver);
        bool announced = false;
        MessagingCenter.Subscribe<DriverDB>(this, "USER_CREATED", d => announced = true);

        // The same name, number and colour as the row itself must not count as taken. Only the
        // alias changes, given in lower case.
        var page = Fill(driver, "SAINZ", "cas", 55, "Red");
        AppPages.Execute(((DriverCreateViewModel)page.BindingContext).CreateCommand);

        Wait(() => announced, "USER_CREATED");
        Assert.Null(AppPages.Dialog());
        var stored = Assert.Single(await new DriverController().GetList());
        // The same ID shows the row was updated rather than inserted a second time, and the alias
        // was upper-cased.
        Assert.Equal((driver.ID, "CAS"), (stored.ID, stored.Alias));
    }

    [Fact]
    public async Task EditPage_RefusesANameOrAliasTakenInSmallLetters()
    {
        await new DriverController().Insert(new DriverDB { Nombre = "SAINZ", Alias = "SAI", Dorsal = 55, Color = "Red" });

        // The edit page must find a clash regardless of case: "sainz" against SAINZ gives key 2,
        // and "sai" against SAI gives key 3.
        foreach (var (name, alias, key) in new[] { ("sainz", "CAR", "DriverCreateViewModel_2"), ("CARLOS", "sai", "DriverCreateViewModel_3") })
        {
            var vm = (DriverEditViewModel)AppPages.Open(() => new DriverEditPage(null)).BindingContext;
            (vm.Data.Nombre, vm.Data.Alias, vm.Data.Dorsal, vm.Data.Color) = (name, alias, 14, "Blue");
            AppPages.Execute(vm.CreateCommand);
            Wait(() => AppPages.Dialog() != null, key);
            Assert.Equal(Evvilio.Helper.ResourceManagerHelper.GetTranslation(key), AppPages.Dialog());
            AppPages.CloseDialogs();
        }
        Assert.Single(await new DriverController().GetList());
    }

    [Fact]
    public async Task List_ShowsTheDrivers_DeleteAfterConfirmingRemovesOne()
    {
        foreach (var (name, dorsal) in new[] { ("ALONSO", 14), ("SAINZ", 55) })
            await new DriverController().Insert(new DriverDB { Nombre = name, Alias = name[..3], Dorsal = dorsal, Color = "Red" });
        var vm = (DriversViewModel)AppPages.Open(() => new DriversPage()).BindingContext;
        // Loading is asynchronous, so the row count and vm.Data are polled together.
        Wait(() => vm.ListData.Count == 2 && !(bool)vm.Data, "the list");

        // DeleteCommand takes the row's ID and asks for confirmation before removing anything.
        AppPages.Execute(vm.DeleteCommand, vm.ListData[0].ID);
        Wait(() => AppPages.Dialog() != null, "the question");
        PhonePlatform.Run(() =>
        {
            // The confirm button is the only Button inside the btnOK grid of the topmost popup. It
            // is clicked inside PhonePlatform.Run.
            var dialog = (CustomDialogPage)Mopups.Services.MopupService.Instance.PopupStack.Last();
            dialog.FindByName<Grid>("btnOK").Children.OfType<Button>().Single().SendClicked();
            return Task.CompletedTask;
        });

        Wait(() => vm.ListData.Count == 1, "the delete");
        // The first row (ALONSO) was deleted, leaving only SAINZ in the database.
        Assert.Equal("SAINZ", Assert.Single(await new DriverController().GetList()).Nombre);
    }

    [Fact]
    public async Task EditPage_CountsWinsAndPodiumsFromTheStats()
    {
        var driver = new DriverDB { Nombre = "ALONSO", Alias = "ALO", Dorsal = 14, Color = "Blue" };
        await new DriverController().Insert(driver);
        // Positions 1, 3, 1, 5, 2 give two wins (the two 1s) and four podiums (1, 3, 1, 2), which
        // the labels must show as "2" and "4".
        foreach (var position in new[] { 1, 3, 1, 5, 2 })
            await new DriverStatsController().Insert(new DriverStatsDB { DriverID = driver.ID, Position = position });
        // This stat belongs to another driver id and must not be counted, which keeps ChartPoint
        // at 5.
        await new DriverStatsController().Insert(new DriverStatsDB { DriverID = driver.ID + 1, Position = 1 });

        var page = AppPages.Open(() => new DriverEditPage(driver));
        var vm = (DriverEditViewModel)page.BindingContext;
        Wait(() => vm.ChartPoint.Count == 5, "the stats");
        // The labels are read inside PhonePlatform.Run, and their text comes back through the
        // returned task.
        string Text(string name) => PhonePlatform.Run(() => Task.FromResult(page.FindByName<Label>(name).Text));
        Assert.Equal(("2", "4"), (Text("lblWin"), Text("lblPodios")));
        // The reload must replace the chart points, not add to them, so the count is still 5
        // afterwards.
        AppPages.Execute(vm.LoadItemsCommand);
        Wait(() => !vm.IsBusy, "the reload");
        Assert.Equal(5, vm.ChartPoint.Count);
    }
}
