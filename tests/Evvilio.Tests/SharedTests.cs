/*
 * Drives the shared header bar, the confirm and resize dialogs, and the quick-tour builder inside
 * PhonePlatform.Run and checks their visible state and what they report back. Each test gets its
 * own folder from AppPages.Install. Dispose pops every popup and deletes that folder, so the next
 * test starts with an empty popup stack. Waits on navigation and popups use AppPages.Until instead
 * of fixed delays, except one short delay after a dialog closes.
 */
using System.Collections.ObjectModel;
using Evvilio.Host;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using Evvilio.Views.QuickTourSteps;
using Mopups.Services;

namespace Evvilio.Tests;

// The shared pieces as pages use them: the header bar, the dialog, the tour chain.
[Collection("App data")]
public class SharedTests : IDisposable
{
    /// <summary>
    /// The "App data" collection makes xUnit run these tests one after another rather than in
    /// parallel with others in that collection.
    /// </summary>
    readonly string folder = AppPages.Install("evvilio-shared-");

    public void Dispose()
    {
        PhonePlatform.Run(() => MopupService.Instance.PopAllAsync());
        // A folder that is still locked is left in place instead of failing the test.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public void HeaderBar_ShowsTitleAndCommands_BackPopsThePage()
    {
        PhonePlatform.Run(async () =>
        {
            var nav = new NavigationPage(new ContentPage());
            var bar = new CustomNavigationBar();
            // The push is not awaited and animation is off, so the stack count can be checked
            // immediately.
            _ = nav.PushAsync(new ContentPage { Content = bar }, false);
            Assert.Equal(2, nav.Navigation.NavigationStack.Count);
            bool saved = false;
            bar.Initialize(true, "Settings", new ObservableCollection<NavigationBarCommand>
            {
                new NavigationBarCommand { Icon = "navsave", Text = "Save", Command = new Command(() => saved = true) }
            });
            Assert.Equal("Settings", bar.FindByName<Label>("TitleLabel").Text);
            // The third child of the Header grid holds one button for each supplied command, so
            // the single command above yields exactly one button.
            var commands = (Layout)bar.FindByName<Grid>("Header").Children[2];
            ((Button)commands.Children.Single()).SendClicked();
            Assert.True(saved);

            var back = bar.FindByName<Button>("BackButton");
            Assert.True(back.IsVisible);
            back.SendClicked();
            // Waits until the back button's pop has taken the stack down to the root page.
            await AppPages.Until(() => nav.Navigation.NavigationStack.Count <= 1);
            Assert.Single(nav.Navigation.NavigationStack);
        });
    }

    [Theory]
    [InlineData("btnOK", true)]
    [InlineData("btnCancel", false)]
    public void Dialog_ClosedTaskTellsWhichButton(string button, bool result)
    {
        var closed = PhonePlatform.Run(async () =>
        {
            var dialog = new CustomDialogPage("Title", "Message", yesNoBtnVisible: true);
            await MopupService.Instance.PushAsync(dialog);
            var grid = dialog.FindByName<Grid>(button);
            Assert.True(grid.IsVisible);
            grid.Children.OfType<Button>().Single().SendClicked();
            var answer = await dialog.PopupClosedTask;
            // Gives the pop a moment to finish after the closed task completes, before checking
            // that the stack is empty.
            await Task.Delay(50);
            Assert.Empty(MopupService.Instance.PopupStack);
            return answer;
        });
        Assert.Equal(result, closed);
    }

    [Fact]
    public void Dialog_WithoutCancel_ShowsOnlyOk()
    {
        PhonePlatform.Run(() =>
        {
            var dialog = new CustomDialogPage("Title", "Message", showCancel: false, resetMessage: true);
            Assert.False(dialog.FindByName<Grid>("btnCancel").IsVisible);
            Assert.True(dialog.FindByName<Grid>("btnOK").IsVisible);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void ResizeDialog_OkTappedTwiceBeforeItCloses_AnswersOnce()
    {
        var closed = PhonePlatform.Run(async () =>
        {
            var dialog = new ResizeDialogPage();
            await MopupService.Instance.PushAsync(dialog);
            var ok = dialog.FindByName<Button>("btnOK");
            // The second click arrives while the first close is still pending; the closed task
            // must still yield true once, and the stack must end up empty.
            ok.SendClicked();
            ok.SendClicked();
            var answer = await dialog.PopupClosedTask;
            await AppPages.Until(() => MopupService.Instance.PopupStack.Count == 0);
            Assert.Empty(MopupService.Instance.PopupStack);
            return answer;
        });
        Assert.True(closed);
    }

    [Fact]
    public void Tour_StepsAreNumberedAndChained_NextShowsTheFollowingStep()
    {
        PhonePlatform.Run(async () =>
        {
            var second = new TrainingSafetyCarStep2PopUp();
            var last = new TrainingSafetyCarStep3PopUp();
            // The step chosen by the type argument is the first of three; Next appends steps in
            // order, and LaunchAsync pushes only the first step.
            await QuickTourBuilder<TrainingSafetyCarStep1PopUp>.Initialize()
                .Next(second, false)
                .Next(last, false)
                .Build()
                .LaunchAsync();

            var first = (BaseQuickTourPage)MopupService.Instance.PopupStack.Single();
            Assert.IsType<TrainingSafetyCarStep1PopUp>(first);
            Assert.Equal((1, 3), (first.ActualStep, first.TotalSteps));
            Assert.Same(second, first.NextPage);
            Assert.Null(last.NextPage);
            Assert.Equal((3, 3), (last.ActualStep, last.TotalSteps));

            // The next page is passed as the command parameter; the wait ends when the second step
            // is on top, and Single then confirms the first step was removed.
            first.NextCommand.Execute(first.NextPage);
            await AppPages.Until(() => MopupService.Instance.PopupStack.LastOrDefault() == second);
            Assert.Same(second, MopupService.Instance.PopupStack.Single());
        });
    }
}
