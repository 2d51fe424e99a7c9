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
    private readonly TrackLink link;
    private NavigationPage nav;
    private CarsViewModel vm;

    public GarageTests(TrackLink link)
    {
        this.link = link;
        // The style dictionaries App merges, and App.xaml's font names (App is not in the build yet).
        var app = Application.Current ??= new Application();
        if (!app.Resources.ContainsKey("BoldFont"))
        {
            app.Resources.MergedDictionaries.Add(GeneralDevicesStyle.SharedInstance);
            app.Resources.MergedDictionaries.Add(GeneralDevicesButtonStyle.SharedInstance);
            foreach (var font in new[] { "BoldFont", "BoldItalicFont", "ExtraBoldFont", "ExtraBoldItalicFont", "SemiBoldFont", "SemiBoldItalicFont", "NormalFont", "ItalicFont", "LightFont" })
                app.Resources[font] = font;
        }
        new CarController().DeleteAll().Wait();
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
        for (int i = 0; i < 100 && nav.Navigation.NavigationStack.Count != depth; i++)
            await Task.Delay(20);
        if (depth == 1)
            await vm.LoadData();
    }

    private List<string> Names() => vm.ListData.Select(c => c.Nombre).ToList();

    private T Top<T>() where T : Page => (T)(MopupService.Instance.PopupStack.LastOrDefault() ?? nav.Navigation.NavigationStack[^1]);

    [Fact]
    public void AddEditDelete()
    {
        PhonePlatform.Run(async () =>
        {
            vm.NewCommand.Execute(null);
            await Settle(2);
            var detail = (CarDetailViewModel)Top<CarDetailPage>().BindingContext;
            detail.Name = "Mustang";
            detail.SaveCommand.Execute(null);
            await Settle();
        });
        Assert.Equal("Mustang", new CarController().GetList().Result.Single().Nombre);
        Assert.Equal(new[] { "Mustang" }, Names());
        long id = vm.ListData[0].ID;

        PhonePlatform.Run(async () =>
        {
            vm.EditCarCommand.Execute(id);
            await Settle(2);
            var detail = (CarDetailViewModel)Top<CarDetailPage>().BindingContext;
            Assert.Equal("Mustang", detail.Name);
            detail.Name = "Shelby";
            detail.SaveCommand.Execute(null);
            await Settle();
        });
        Assert.Equal(new[] { "Shelby" }, Names());
        Assert.Single(new CarController().GetList().Result);

        PhonePlatform.Run(async () =>
        {
            vm.DeleteCommand.Execute(id);
            await Task.Delay(100);
            ((Button)((Grid)Top<CustomDialogPage>().FindByName("btnOK")).Children[1]).SendClicked();
            await Task.Delay(300);
        });
        Assert.Empty(Names());
        Assert.Empty(new CarController().GetList().Result);
    }
}
