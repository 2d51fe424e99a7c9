/*
 * Checks the race settings page, the mode popup and the race history. The constructor subscribes
 * to "CHANGE_GAMEMODE" and keeps each config as JSON. Save sets the laps stepper on RaceConfigPage
 * and runs its command, then returns the JSON that was sent. Choose opens a fresh mode popup and
 * selects a key. It returns the JSON that was sent, or null if another popup opens on top instead.
 * The mode test saves every mode first and then chooses each one, expecting to read back exactly
 * what was saved for it.
 */
using Evvilio.Clases;
using Evvilio.Host;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.Views;
using Mopups.Services;
using Newtonsoft.Json;

namespace Evvilio.Tests;

// Race settings (RaceConfigPage), the mode popup (RaceChangeModePage) and the race history
// (RaceStatisticsPage), on the race screen's setup: the link up, two synced cars.
[Collection("App data")]
public class RaceConfigTests : IClassFixture<RaceScreen>
{
    // Taken as the message arrives: the race screen goes on to change the config it is given.
    private string sent;

    public RaceConfigTests(RaceScreen screen)
    {
        // The subscriber is this test instance. xUnit creates a new instance for each test.
        MessagingCenter.Subscribe<RaceConfig>(this, "CHANGE_GAMEMODE", c => sent = JsonConvert.SerializeObject(c));
    }

    private string Save(RaceConfig config, int laps)
    {
        // Clearing the field first means the wait below sees only the message from this save.
        sent = null;
        PhonePlatform.Run(() =>
        {
            var page = new RaceConfigPage(config);
            // The stepper is set before the command runs, so the sent config carries these laps.
            page.FindByName<Stepper>("stpVueltas").Value = laps;
            ((RaceConfigViewModel)page.BindingContext).ChangeModeCommand.Execute(null);
            return Task.CompletedTask;
        });
        RaceScreen.Wait(() => sent != null, "the saved settings");
        return sent;
    }

    private string Choose(string mode)
    {
        sent = null;
        PhonePlatform.Run(async () =>
        {
            // Clearing the stack first means a count above one can only be a second popup opened
            // over the mode popup.
            await MopupService.Instance.PopAllAsync();
            var popup = new RaceChangeModePage();
            await MopupService.Instance.PushAsync(popup);
            ((RaceChangeModeViewModel)popup.BindingContext).ModeSelectCommand.Execute(mode);
        });
        // The wait also ends when another popup opens on top, such as the unpaid error dialog. In
        // that case the method returns null.
        RaceScreen.Wait(() => sent != null || MopupService.Instance.PopupStack.Count > 1, "the mode");
        return sent;
    }

    [Fact]
    public void EachModeReadsBackWhatWasSavedForIt()
    {
        // Each entry pairs the popup's mode key with a mode. Time appears twice, with and without
        // the analog flag.
        var modes = new (string Key, Race.RaceMode Mode, bool Analog)[]
        {
            ("0", Race.RaceMode.Laps, false), ("1", Race.RaceMode.Time, false), ("1", Race.RaceMode.Time, true),
            ("2", Race.RaceMode.Free, false), ("3", Race.RaceMode.Quick, false), ("4", Race.RaceMode.LapAttack, false),
            ("5", Race.RaceMode.Pursuit, false), ("6", Race.RaceMode.Maddness, false), ("9", Race.RaceMode.Hunting, false),
            ("10", Race.RaceMode.Classification, false), ("11", Race.RaceMode.Ice, false),
        };
        // Paid, so premium modes save and load instead of showing the error dialog.
        PurchaseService.online = true;
        try
        {
            // ToList runs every save before any choose. Each mode gets different laps (20 +
            // index), so a readback cannot match another mode's save: Laps saves 20 and Ice saves
            // 30.
            var saved = modes.Select((m, i) =>
            {
                // The two Time saves use 21 (digital) and 22 (analog). Choosing key "1" must
                // return the one that matches the current analog flag.
                GlobalSettings.isAnalogic = m.Analog;
                return Save(new RaceConfig { RaceMode = m.Mode, Minutes = 3 }, 20 + i);
            }).ToList();
            for (int i = 0; i < modes.Length; i++)
            {
                GlobalSettings.isAnalogic = modes[i].Analog;
                Assert.Equal(saved[i], Choose(modes[i].Key));
            }
        }
        finally
        {
            // Both statics are reset in finally so a failed assertion doesn't leave them set for
            // later tests.
            GlobalSettings.isAnalogic = false;
            PurchaseService.online = false;
        }
    }

    [Fact]
    public void SettingsTheStepsDoNotChange_AreSavedAsStored()
    {
        var saved = JsonConvert.DeserializeObject<RaceConfig>(Save(new RaceConfig { RaceMode = Race.RaceMode.Laps, Minutes = 3,
            Free = true, Weight = false, Drs = false, YellowFlag = false, GasoilQuantity = 40, TyresQuantity = 60 }, 12));
        // Changing the laps step must leave these flags and quantities exactly as they were
        // stored.
        Assert.Equal((true, false, false, false, 40, 60), (saved.Free, saved.Weight, saved.Drs, saved.YellowFlag, saved.GasoilQuantity, saved.TyresQuantity));
    }

    [Fact]
    public void PremiumModeUnpaid_ShowsTheErrorAndKeepsTheMode()
    {
        PurchaseService.online = false;
        // Unpaid, key "5" (Pursuit in the table above) sends no config. An error dialog opens over
        // the mode popup instead.
        Assert.Null(Choose("5"));
        var stack = MopupService.Instance.PopupStack;
        Assert.IsType<RaceChangeModePage>(stack[^2]);
        Assert.IsType<CustomDialogPage>(stack[^1]);
        // Clears both popups so later tests in the collection start with an empty stack.
        PhonePlatform.Run(() => MopupService.Instance.PopAllAsync());
    }

    [Fact]
    public async Task History_ListsRacesNewestFirst_ARowOpensItsResults()
    {
        await new RaceResultsController().DeleteAll();
        // The races are inserted out of date order, with each ID equal to its day, so the
        // newest-first order below can only come from sorting.
        foreach (int day in new[] { 2, 3, 1 })
        {
            var race = new RaceStatistics { ID = day, Date = new DateTime(2026, 1, day), Winner = "W" + day };
            await new RaceResultsController().Insert(new RaceResultsDB { Date = race.Date, Data = JsonConvert.SerializeObject(race) });
        }

        var nav = PhonePlatform.Run(() => Task.FromResult(new NavigationPage(new RaceStatisticsPage())));
        var vm = (RaceStatisticsViewModel)nav.CurrentPage.BindingContext;
        RaceScreen.Wait(() => vm.ListData.Count == 3 && !vm.IsBusy, "the history");
        Assert.Equal(new[] { "W3", "W2", "W1" }, vm.ListData.Select(r => r.Winner));

        PhonePlatform.Run(() =>
        {
            // The command takes a long ID. Race 2 opens a results page whose winner label reads
            // "W2".
            vm.DetailViewCommand.Execute(2L);
            return Task.CompletedTask;
        });
        RaceScreen.Wait(() => nav.CurrentPage is RaceResultsPage, "the results page");
        Assert.Equal("W2", nav.CurrentPage.FindByName<Label>("lblWinner").Text);
    }
}
