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

    static async Task<DriverDB> Stored(string name) => (await new DriverController().GetList()).SingleOrDefault(d => d.Nombre == name);

    static DriverCreatePage Fill(DriverDB driver, string name, string alias, int dorsal, string color)
    {
        var page = AppPages.Open(() => new DriverCreatePage(driver));
        var data = (DriverDB)((DriverCreateViewModel)page.BindingContext).Data;
        (data.Nombre, data.Alias, data.Dorsal, data.Color, data.Junior, data.JuniorBox) = (name, alias, dorsal, color, false, true);
        return page;
    }

    [Fact]
    public async Task Create_StoresTheDriverUpperCased_AnnouncesIt_AndCloses()
    {
        DriverDB announced = null;
        MessagingCenter.Subscribe<DriverDB>(this, "USER_CREATED", d => announced = d);

        var page = Fill(null, "Fernando", "alo", 14, "Blue");
        AppPages.Execute(((DriverCreateViewModel)page.BindingContext).CreateCommand);

        Wait(() => announced != null, "USER_CREATED");
        var driver = await Stored("FERNANDO");
        Assert.Equal(("ALO", 14, "Blue", false), (driver.Alias, driver.Dorsal, driver.Color, driver.JuniorBox));
        Assert.Null(page.Parent is NavigationPage nav ? nav.CurrentPage as DriverCreatePage : null);
    }

    [Fact]
    public async Task Save_RefusesShortNameBadAliasTakenNumberOrColour_WithTheirMessages()
    {
        await new DriverController().Insert(new DriverDB { Nombre = "SAINZ", Alias = "SAI", Dorsal = 55, Color = "Red" });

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
            AppPages.CloseDialogs();
        }
        Assert.Single(await new DriverController().GetList());
    }

    [Fact]
    public async Task Edit_KeepsItsOwnNameNumberAndColour_UpdatesTheRow()
    {
        var driver = new DriverDB { Nombre = "SAINZ", Alias = "SAI", Dorsal = 55, Color = "Red" };
        await new DriverController().Insert(driver);
        bool announced = false;
        MessagingCenter.Subscribe<DriverDB>(this, "USER_CREATED", d => announced = true);

        var page = Fill(driver, "SAINZ", "cas", 55, "Red");
        AppPages.Execute(((DriverCreateViewModel)page.BindingContext).CreateCommand);

        Wait(() => announced, "USER_CREATED");
        Assert.Null(AppPages.Dialog());
        var stored = Assert.Single(await new DriverController().GetList());
        Assert.Equal((driver.ID, "CAS"), (stored.ID, stored.Alias));
    }
}
