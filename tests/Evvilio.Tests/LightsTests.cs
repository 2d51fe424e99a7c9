/*
 * Drives the light screens and the race screen's light events against the simulated bulbs. Every
 * test checks two things: the rows stored through YeelightController and the state of the first
 * bulb. The constructor runs before each test and clears the stored lights, so the counts each
 * test checks start from zero. Dispose resets the static purchase flag and clears the popup stack.
 * Without that, state from one test would carry into the next test in the "App data" collection.
 * Popup waits for a popup of a given type to be on top of the stack. OnMain runs synchronous UI
 * work on the platform thread.
 */
using Evvilio.Clases;
using Evvilio.Host;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views;
using Mopups.Services;
using YeelightAPI.Simulation;

namespace Evvilio.Tests;

// The light studio on the simulated bulbs, and the bulbs following the race screen of RaceScreen.
[Collection("App data")]
public class LightsTests : IClassFixture<RaceScreen>, IDisposable
{
    /// <summary>
    /// One RaceScreen is shared by all tests in this class through IClassFixture. Only
    /// RaceGreenLight uses it, to start a race.
    /// </summary>
    private readonly RaceScreen screen;
    /// <summary>
    /// Every test uses the same first simulated bulb. Its Power, Flow, Color and Brightness show
    /// what the app sent to it.
    /// </summary>
    private static readonly SimulatedBulb bulb = SimulatedBulb.All[0];

    public LightsTests(RaceScreen screen)
    {
        this.screen = screen;
        // Stored rows are deleted before discovery runs. This keeps the Single() and Count checks
        // in each test from seeing rows left by an earlier test.
        PhonePlatform.Run(async () =>
        {
            await new YeelightController().DeleteAll();
            await YeelightProvider.DiscoverDevice();
        });
    }

    public void Dispose()
    {
        // The flag is static, so Unpaid_OneLightInAll_PaidAddsMore would otherwise leave later
        // tests in the paid state.
        PurchaseService.online = false;
        // Popup<T> looks only at the top of the stack, so popups left behind by a test would hide
        // the one the next test waits for.
        PhonePlatform.Run(() => MopupService.Instance.PopAllAsync());
    }

    static T Popup<T>() where T : Page
    {
        // The wait polls until the top popup is a T, and the type name labels the wait. The cast
        // goes through Page because T is constrained only to Page.
        RaceScreen.Wait(() => MopupService.Instance.PopupStack.LastOrDefault() is T, typeof(T).Name);
        return (T)(Page)MopupService.Instance.PopupStack.Last();
    }

    /// <summary>
    /// Wraps a synchronous action so it fits the Task-returning PhonePlatform.Run.
    /// </summary>
    static void OnMain(Action action) => PhonePlatform.Run(() => { action(); return Task.CompletedTask; });

    [Fact]
    public async Task Studio_ListsTheEventsWithTheirLightCount_OpensAnEventsLights()
    {
        await new YeelightController().Insert(new YeelightDB { InternalID = bulb.Id, Trigger = "OnWin", Effect = "Fixed", Color = "#FFFFFF", Intensity = 100 });
        var nav = PhonePlatform.Run(() => Task.FromResult(new NavigationPage(new YeelightPage())));
        var vm = (YeeLightViewModel)nav.CurrentPage.BindingContext;
        PhonePlatform.Run(() => vm.LoadData());

        // All 12 events are listed whether or not they have lights. Each event's Count is the
        // number of stored rows with that trigger: OnWin has 1 and OnBox has 0.
        Assert.Equal(12, vm.ListData.Count);
        Assert.Equal(1, vm.ListData.Single(e => e.Trigger == "OnWin").Count);
        Assert.Equal(0, vm.ListData.Single(e => e.Trigger == "OnBox").Count);

        OnMain(() => vm.EventSelectCommand.Execute("OnWin"));
        // The navigation may finish after Execute returns, so the test waits for an event page
        // titled with the trigger instead of asserting at once.
        RaceScreen.Wait(() => nav.CurrentPage is YeelightEventPage { Title: "OnWin" }, "the event's lights");
    }

    [Fact]
    public async Task AddLight_StoresThePickedEffect_OncePerEvent()
    {
        var page = PhonePlatform.Run(() => Task.FromResult(new YeelightAddLightPage("OnGreenLight")));
        var vm = (YeeLightAddLightViewModel)page.BindingContext;
        PhonePlatform.Run(() => vm.LoadData());
        // The add-light list shows every simulated bulb, in the same order as SimulatedBulb.All.
        Assert.Equal(SimulatedBulb.All.Select(b => b.Id), vm.ListData.Select(l => l.InternalID));

        // The bulb has no light yet for OnGreenLight, so selecting it opens the effect picker.
        OnMain(() => vm.SelectCommand.Execute(bulb.Id));
        var picker = Popup<YeeLightEffectPickerPage>();
        OnMain(() =>
        {
            // The assertion below expects index 1 to be stored as "Breathe", Colors.Red as
            // "#FF0000" and a RangeEnd of 60 as Intensity 60.
            picker.FindByName<Picker>("pickerEffect").SelectedIndex = 1;
            picker.FindByName<ColorPicker.Maui.ColorPicker>("ColorWheel").PickedColor = Colors.Red;
            picker.FindByName<Syncfusion.Maui.Sliders.SfRangeSlider>("IntensitySlider").RangeEnd = 60;
        });
        // The preview plays on the bulb while picking.
        Assert.Equal("#FF0000", bulb.Flow?.Select(e => $"#{e.R:X2}{e.G:X2}{e.B:X2}").First());
        OnMain(() => picker.FindByName<Button>("btnOK").SendClicked());

        // GetList().Result blocks inside the poll until the save has stored exactly one row.
        RaceScreen.Wait(() => new YeelightController().GetList().Result.Count == 1, "the stored light");
        var row = (await new YeelightController().GetList()).Single();
        Assert.Equal((bulb.Id, "OnGreenLight", "Breathe", "#FF0000", 60), (row.InternalID, row.Trigger, row.Effect, row.Color, row.Intensity));
        // Saved for an event other than the race's start or end: the bulb goes off.
        RaceScreen.Wait(() => !bulb.Power, "the bulb off");

        // Selecting the same bulb again for the same event opens a dialog instead of the picker,
        // and no second row is added.
        OnMain(() => vm.SelectCommand.Execute(bulb.Id));
        Popup<CustomDialogPage>();
        Assert.Single(await new YeelightController().GetList());
    }

    [Fact]
    public async Task RaceGreenLight_PlaysTheEventsEffectOnTheBulb()
    {
        // The bulb lights green at 40 for OnGreenLight. The second bulb has only an OnWin light,
        // so starting a race must not light it.
        await new YeelightController().Insert(new YeelightDB { InternalID = bulb.Id, Trigger = "OnGreenLight", Effect = "Fixed", Color = "#00FF00", Intensity = 40 });
        await new YeelightController().Insert(new YeelightDB { InternalID = SimulatedBulb.All[1].Id, Trigger = "OnWin", Effect = "Fixed", Color = "#0000FF", Intensity = 100 });

        screen.StartRace(new RaceConfig { RaceMode = Race.RaceMode.Laps, Laps = 5 });

        // A Fixed effect is expected to show as a steady colour with no flow running, at the
        // stored brightness.
        RaceScreen.Wait(() => bulb.Power && bulb.Flow == null && bulb.Color == "#00FF00" && bulb.Brightness == 40, "the green bulb");
        Assert.NotEqual("#0000FF", SimulatedBulb.All[1].Color);
    }

    [Fact]
    public async Task EventLights_RenameShows_EditKeepsTheEffect_DeleteRemoves()
    {
        // These effect, colour and intensity values are checked after the edit to show that saving
        // the picker without changes keeps them.
        await new YeelightController().Insert(new YeelightDB { InternalID = bulb.Id, Trigger = "OnWin", Effect = "Breathe", Color = "#FF8000", Intensity = 30 });
        var page = PhonePlatform.Run(() => Task.FromResult(new YeelightEventPage("OnWin")));
        var vm = (YeeLightLightsViewModel)page.BindingContext;
        PhonePlatform.Run(() => vm.LoadData());
        // The wait ends only once loading has finished and the single light reports Connected.
        RaceScreen.Wait(() => !vm.IsBusy && vm.ListData.Count == 1 && vm.ListData[0].Connected, "the light");
        // The item's ID is kept for the edit and delete steps, which take the stored row's ID.
        // ChangeNameCommand instead takes the bulb's Id.
        var light = vm.ListData[0];

        OnMain(() => vm.ChangeNameCommand.Execute(bulb.Id));
        var rename = Popup<CircuitEditControlPage>();
        OnMain(() =>
        {
            rename.FindByName<Entry>("txtName").Text = "Garage lamp";
            ((IVisualTreeElement)rename).GetVisualTreeDescendants().OfType<Button>().Single().SendClicked();
        });
        RaceScreen.Wait(() => vm.ListData.SingleOrDefault()?.Name == "Garage lamp", "the new name");

        // Waits for the list to reload after the rename, so the next command runs against a
        // settled list.
        RaceScreen.Wait(() => !vm.IsBusy && vm.ListData.Count == 1, "the list");
        OnMain(() => vm.EditCommand.Execute(light.ID));
        var picker = Popup<YeeLightEffectPickerPage>();
        // The picker opens with the stored effect already selected.
        Assert.Equal("Breathe", picker.FindByName<Picker>("pickerEffect").SelectedItem);
        OnMain(() => picker.FindByName<Button>("btnOK").SendClicked());
        // The test treats the picker closing as the sign that the save has finished, and only then
        // reads the row.
        RaceScreen.Wait(() => MopupService.Instance.PopupStack.Count == 0, "the picker closed");
        var row = (await new YeelightController().GetList()).Single();
        Assert.Equal(("Breathe", "#FF8000", 30), (row.Effect, row.Color, row.Intensity));

        RaceScreen.Wait(() => !vm.IsBusy && vm.ListData.Count == 1, "the list");
        OnMain(() => vm.DeleteCommand.Execute(light.ID));
        var ask = Popup<CustomDialogPage>();
        // The OK control is a Grid named btnOK. Its single Button child is clicked.
        OnMain(() => ask.FindByName<Grid>("btnOK").Children.OfType<Button>().Single().SendClicked());
        RaceScreen.Wait(() => vm.ListData.Count == 0, "the light deleted");
        Assert.Empty(await new YeelightController().GetList());
    }

    [Fact]
    public async Task Unpaid_OneLightInAll_PaidAddsMore()
    {
        // This OnWin light already counts as "one light in all" even though the page below is for
        // OnBox.
        await new YeelightController().Insert(new YeelightDB { InternalID = bulb.Id, Trigger = "OnWin", Effect = "Fixed", Color = "#FFFFFF", Intensity = 100 });
        var nav = PhonePlatform.Run(() => Task.FromResult(new NavigationPage(new YeelightEventPage("OnBox"))));
        var vm = (YeeLightLightsViewModel)nav.CurrentPage.BindingContext;

        // Unpaid, with one light already stored, the command shows a dialog and the navigation
        // stack stays at one page.
        OnMain(() => vm.NewLightCommand.Execute(null));
        Popup<CustomDialogPage>();
        Assert.Single(nav.Navigation.NavigationStack);

        // Paid, the same command navigates to the add-light page. Dispose resets the flag
        // afterwards.
        PurchaseService.online = true;
        OnMain(() => vm.NewLightCommand.Execute(null));
        RaceScreen.Wait(() => nav.CurrentPage is YeelightAddLightPage, "the add-light page");
    }
}
