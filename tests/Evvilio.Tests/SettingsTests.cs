/*
 * Tests the settings page as the user works it, each fact on its own data folder, since the
 * constructor installs one for every test instance. Pages are opened through AppPages, and
 * LoadData is run on the main thread as the page's Appearing would. Confirmations are answered by
 * clicking the buttons of the CustomDialogPage on top of the popup stack. Facts observe the page's
 * effect through stored rows, the MODIFY_SETTINGS message and dialog texts. The backup fact also
 * signs in against the OnlineServer fixture and drives its test endpoint.
 */
using Evvilio.Helper;
using Evvilio.Host;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Platform.Services;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views;
using Evvilio.Views.Online;
using Evvilio.Views.QuickTourSteps;
using Mopups.Services;

namespace Evvilio.Tests;

// The settings page as the main menu opens it, on the phone's main thread, each test on a database of its own.
[Collection("App data")]
public class SettingsTests : IClassFixture<OnlineServer>
{
    readonly OnlineServer server;

    public SettingsTests(OnlineServer server)
    {
        this.server = server;
        AppPages.Install("evvilio-settings-");
    }

    /// <summary>
    /// Same poll as the race fixture, with its default 20-second limit.
    /// </summary>
    static void Wait(Func<bool> done, string what) => RaceScreen.Wait(done, what);

    // Opens the page and loads the stored settings, as its Appearing does.
    static SettingsViewModel Open()
    {
        var vm = (SettingsViewModel)AppPages.Open(() => new SettingsPage()).BindingContext;
        PhonePlatform.Run(() => vm.LoadData());
        return vm;
    }

    // Answers the confirmation on top as a finger on OK or Cancel does.
    internal static void Answer(string button) => PhonePlatform.Run(() =>
    {
        // Takes the top popup, which must be a CustomDialogPage or the cast throws. Each answer is
        // a Grid named after it that holds exactly one Button, and that button is clicked.
        var dialog = (CustomDialogPage)MopupService.Instance.PopupStack.Last();
        dialog.FindByName<Grid>(button).Children.OfType<Button>().Single().SendClicked();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Runs on the main thread and looks at the whole popup stack, not only its top.
    /// </summary>
    static bool Shown<T>() => PhonePlatform.Run(() => Task.FromResult(MopupService.Instance.PopupStack.OfType<T>().Any()));

    // Every setting of the page with a value that no stored row of the test has (pickers and the slider keep their range).
    static readonly Dictionary<string, object> Changed = new()
    {
        ["SelectedIndexVSC"] = 1, ["VSCSpeed"] = 41, ["TyreChangeSeconds"] = 12, ["Simulation"] = true,
        ["SimulationSpeedReference"] = 4, ["SimulationFuelConsumption"] = 33, ["SimulationTyreExtraSoftConsumption"] = 11,
        ["SimulationTyreSoftConsumption"] = 16, ["SimulationTyreIntermediateConsumption"] = 21, ["SimulationTyreHardConsumption"] = 26,
        ["SimulationTyreRainConsumption"] = 22, ["FuelTankLaps"] = 44, ["PenaltyFuelSizeTank"] = 70, ["PenaltyTyreExtraSoftConsumption"] = 2,
        ["PenaltyTyreSoftConsumption"] = 6, ["PenaltyTyreIntermediateConsumption"] = 12, ["PenaltyTyreHardConsumption"] = 17,
        ["PenaltyTyreRainConsumption"] = 13, ["BoxMinimalTime"] = 4, ["LapMinimalTime"] = 2.5, ["BoxPenalizationLaps"] = 2,
        ["BoxPenalizationTime"] = 7, ["FinalizeSelectionMode"] = 1, ["SpeechSpeed"] = 3f, ["SpeechRate"] = 1.5f, ["SpeechVolume"] = 8f,
        ["MusicVolume"] = 5f, ["SoundVueltaRapida"] = true, ["SoundUltimaVuelta"] = true, ["SoundBox"] = true, ["SoundVSC"] = true,
        ["SoundCambioLider"] = true, ["SoundPenalizacion"] = true, ["SoundGanador"] = true, ["SoundEspeciales"] = true,
        ["SoundTiempo"] = true, ["FuelEmptyMode"] = 1, ["TyreEmptyMode"] = 1, ["WrongTyreSpeed"] = 45, ["WeatherChangeSpeed"] = 90,
        ["DriverRaceScreen"] = true, ["DriverRaceColor"] = true, ["DriverImage"] = true, ["WebSocketPort"] = 9090, ["PhantomAuto"] = 1,
    };

    [Fact]
    public async Task Save_ThenReopen_GivesBackEachSetting_AndTheRaceIsTold()
    {
        // The row starts with an empty SelectedMusic, so the "podium" read back at the end can
        // only come from the save.
        await new ConfigController().Insert(new ConfigDB { Language = "en", SelectedMusic = "" });
        ConfigDB told = null;
        MessagingCenter.Subscribe<ConfigDB>(this, "MODIFY_SETTINGS", c => told = c);

        var vm = Open();
        PhonePlatform.Run(() =>
        {
            // Properties are set by name through reflection, so a name missing from
            // SettingsViewModel makes GetProperty return null and the fact fail there.
            foreach (var (name, value) in Changed)
                typeof(SettingsViewModel).GetProperty(name).SetValue(vm, value);
            vm.SelectedIndexMusic = 2;
            vm.SaveCommand.Execute(null);
            return Task.CompletedTask;
        });
        // Saving both broadcasts the new settings and shows a dialog; both must happen before the
        // broadcast values are checked.
        Wait(() => told != null && AppPages.Dialog() != null, "the save");
        Assert.Equal((41, true, 1), (told.VSCSpeed, told.DriverImage, told.FinalizeSelectionMode));
        AppPages.CloseDialogs();

        // The chosen music plays at the stored volume when the page comes back.
        AudioService.SetVolume(0);
        var reopened = Open();
        foreach (var (name, value) in Changed)
            Assert.True(value.Equals(typeof(SettingsViewModel).GetProperty(name).GetValue(reopened)), name);
        // Music choice 2 comes back as the same index, is stored as "podium", and turns background
        // music on.
        Assert.Equal(2, reopened.SelectedIndexMusic);
        Assert.Equal(0.5f, AudioService.Volume);
        var stored = await new ConfigController().Get();
        Assert.Equal((true, "podium"), (stored.BackgroundMusic, stored.SelectedMusic));
    }

    [Fact]
    public async Task Language_ChoiceIsStored_ForTheNextStart()
    {
        await new ConfigController().SetDefaultConfig();
        var config = await new ConfigController().Get();
        config.Language = "en";
        await new ConfigController().Update(config);

        var page = AppPages.Open(() => new SettingsPage());
        PhonePlatform.Run(() => ((SettingsViewModel)page.BindingContext).LoadData());
        PhonePlatform.Run(() =>
        {
            // Starting from English, index 0 stores "es"; the second round starts from Spanish and
            // index 1 stores "en". So the picker's first change counts in both directions.
            page.FindByName<Picker>("pickerLanguages").SelectedIndex = 0;
            return Task.CompletedTask;
        });
        Wait(() => new ConfigController().Get().Result.Language == "es", "Spanish stored");

        // From Spanish, the first choice counts too.
        page = AppPages.Open(() => new SettingsPage());
        PhonePlatform.Run(() => ((SettingsViewModel)page.BindingContext).LoadData());
        PhonePlatform.Run(() =>
        {
            page.FindByName<Picker>("pickerLanguages").SelectedIndex = 1;
            return Task.CompletedTask;
        });
        Wait(() => new ConfigController().Get().Result.Language == "en", "English stored");
    }

    [Fact]
    public async Task DeleteAll_EmptiesTheTables_RestoresTheDefaults_AndStartsTheTourAgain()
    {
        var config = new ConfigController();
        await config.SetDefaultConfig();
        var settings = await config.Get();
        (settings.FirstTimeConfigured, settings.TyreChangeSeconds) = (true, 20);
        await config.Update(settings);
        await new CarController().Insert(new CarDB { Nombre = "Car 01", SyncID = "01" });
        // The assignment refers to IDs 1 and 1 directly; the check below only needs a row in the
        // assigned list to be emptied.
        await new CarController().InsertAssigment(new CarAssignedDB { CarID = 1, DriverID = 1 });
        await new DriverController().Insert(new DriverDB { Nombre = "ALONSO", Alias = "ALO", Dorsal = 14 });
        await new TrackController().Insert(new TrackTimeDB { TRACKID = "1", Time = 8.5 });
        await new MandoController().Insert(new MandoDB { GUID = "M1" });
        await new CircuitController().Insert(new CircuitDB { GUID = "C1", Nombre = "Home" });
        await new PhantomController().Insert(new PhantomDB());
        await new WidgetController().Insert(new WidgetProfileDB { Name = "Default" });

        var vm = Open();
        AppPages.Execute(vm.DeleteAllCommand);
        Wait(() => AppPages.Dialog() != null, "the confirmation");
        Answer("btnOK");
        // The tour's first step appears because deleting everything resets FirstTimeConfigured to
        // false; the tables are checked only after it shows.
        Wait(() => Shown<RaceQuickTourStep1PopUp>(), "the first-run tour");

        Assert.Empty(await new CarController().GetList());
        Assert.Empty(await new CarController().GetAssignedSyncList());
        Assert.Empty(await new DriverController().GetList());
        Assert.Empty(await new TrackController().GetListTrackTimes());
        Assert.Empty(await new MandoController().GetList());
        Assert.Empty(await new CircuitController().GetList());
        Assert.Empty(await new PhantomController().GetList());
        Assert.Empty(await new WidgetController().GetList());
        settings = await config.Get();
        // Defaults restored: not configured yet and six tyre-change seconds instead of the 20
        // stored above.
        Assert.Equal((false, 6), (settings.FirstTimeConfigured, settings.TyreChangeSeconds));
        AppPages.CloseDialogs();
    }

    [Fact]
    public async Task RecoverSettings_Cancelled_KeepsThem_Confirmed_RestoresTheDefaults()
    {
        var config = new ConfigController();
        await config.SetDefaultConfig();
        var settings = await config.Get();
        (settings.VSCSpeed, settings.SoundBox) = (10, false);
        await config.Update(settings);
        ConfigDB told = null;
        MessagingCenter.Subscribe<ConfigDB>(this, "MODIFY_SETTINGS", c => told = c);

        var vm = Open();
        AppPages.Execute(vm.RecoverSettingsCommand);
        Wait(() => AppPages.Dialog() != null, "the confirmation");
        // Cancel closes the dialog and leaves the stored 10 in place.
        Answer("btnCancel");
        Wait(() => AppPages.Dialog() == null, "the dialog closed");
        Assert.Equal(10, (await config.Get()).VSCSpeed);

        AppPages.Execute(vm.RecoverSettingsCommand);
        Wait(() => AppPages.Dialog() != null, "the confirmation");
        Answer("btnOK");
        Wait(() => told != null, "MODIFY_SETTINGS");
        // Confirming restores the defaults of 50 and true. They reach both the MODIFY_SETTINGS
        // message and the open page's view model.
        Assert.Equal((50, true), (told.VSCSpeed, told.SoundBox));
        Assert.Equal((50, true), (vm.VSCSpeed, vm.SoundBox));
    }

    // Signs in through the login page, as the main menu's "21" does.
    static void SignIn(string user, string password)
    {
        // The session is closed first, so the wait below can only pass on a new sign-in.
        SessionData.CloseSession();
        var login = (LoginViewModel)AppPages.Open(() => new LoginPage()).BindingContext;
        ((UserLogin)login.Data).UserName = user;
        ((UserLogin)login.Data).Password = password;
        AppPages.Execute(login.LoginCommand);
        // Signing in is asynchronous; the wait holds until the session reports online.
        Wait(() => SessionData.IsOnline, "the sign-in");
    }

    [Fact]
    public async Task Backup_RefusedUnpaid_ThenRestoredIntoAFreshDataFolder()
    {
        PurchaseService.online = false;
        await OnlineTests.NewAccount(server, "olga", "olga@example.org", "secret1");
        var config = new ConfigController();
        await config.SetDefaultConfig();
        var settings = await config.Get();
        settings.VSCSpeed = 33;
        await config.Update(settings);
        await new CarController().Insert(new CarDB { Nombre = "Car 01", SyncID = "01" });
        await new DriverController().Insert(new DriverDB { Nombre = "ALONSO", Alias = "ALO", Dorsal = 14 });
        await new TrackController().Insert(new TrackDB { ID = "T1", Name = "Home" });
        await new TrackController().Insert(new TrackTimeDB { TRACKID = "T1", Time = 8.5 });
        // The track gets two lap times, one local and one flagged Online. The restored data later
        // must contain only the local 8.5, or Single throws.
        await new TrackController().Insert(new TrackTimeDB { TRACKID = "T1", Time = 7.5, Online = true });
        await new MandoController().Insert(new MandoDB { GUID = "M1" });
        await new PhantomController().Insert(new PhantomDB());
        await new RaceResultsController().Insert(new RaceResultsDB { Data = "race" });
        await new WidgetController().Insert(new WidgetProfileDB { Name = "Default" });

        SignIn("olga", "secret1");
        var vm = Open();
        AppPages.Execute(vm.BackupCommand);
        Wait(() => AppPages.Dialog() != null, "the refusal");
        // Without a subscription the backup is refused with the pass-error text, before any
        // confirmation is asked.
        Assert.Equal(ResourceManagerHelper.GetTranslation("General_ONLINEPASSERROR", false), AppPages.Dialog());
        AppPages.CloseDialogs();

        // A subscriber holds the pass from the sign-in on; a restore before any backup finds none.
        await new HttpClient().PostAsync($"{server.Url}/test/subscribe?user=olga&on=true", null);
        // Signing in again after the subscription is turned on on the server is what gives the
        // session the pass.
        SignIn("olga", "secret1");
        AppPages.Execute(vm.RestoreCommand);
        Wait(() => AppPages.Dialog() != null, "the confirmation");
        Answer("btnOK");
        // The refused restore keeps the local data: the single car is still there.
        Wait(() => AppPages.Dialog() == ResourceManagerHelper.GetTranslation("SettingsPage_14", false), "no backup");
        Assert.Single(await new CarController().GetList());
        AppPages.CloseDialogs();

        AppPages.Execute(vm.BackupCommand);
        Wait(() => AppPages.Dialog() != null, "the confirmation");
        Answer("btnOK");
        Wait(() => AppPages.Dialog() == ResourceManagerHelper.GetTranslation("SettingsPage_17", false), "the backup");
        AppPages.CloseDialogs();

        // Another phone: a fresh data folder with the first start's settings.
        AppPages.Install("evvilio-settings-restore-");
        await config.SetDefaultConfig();
        vm = Open();
        AppPages.Execute(vm.RestoreCommand);
        Wait(() => AppPages.Dialog() != null, "the confirmation");
        Answer("btnOK");
        Wait(() => AppPages.Dialog() == ResourceManagerHelper.GetTranslation("SettingsPage_13", false), "the restore");
        AppPages.CloseDialogs();
        Assert.Equal("Car 01", (await new CarController().GetList()).Single().Nombre);
        Assert.Equal("ALO", (await new DriverController().GetList()).Single().Alias);
        Assert.Equal("Home", (await new TrackController().GetList()).Single().Name);
        Assert.Equal(8.5, (await new TrackController().GetListTrackTimes()).Single().Time);
        Assert.Equal("M1", (await new MandoController().GetList()).Single().GUID);
        Assert.Single(await new PhantomController().GetList());
        Assert.Equal("race", (await new RaceResultsController().GetList()).Single().Data);
        Assert.Equal("Default", (await new WidgetController().GetList()).Single().Name);
        // The restored VSCSpeed of 33 reaches both the stored settings and the open page.
        Assert.Equal((33, 33), ((await config.Get()).VSCSpeed, vm.VSCSpeed));
        SessionData.CloseSession();
        // The session and the flag are reset, so later facts in the collection start signed out.
        PurchaseService.online = false;
    }
}
