/*
 * Drives the app's online pages and view models (sign-in, password recovery and change, friend
 * requests, profiles, search and the ranking) on the phone's main thread against the shared
 * OnlineServer fixture. Each test makes its own accounts with OnlineTests.NewAccount and switches
 * user with OnlineTests.SignIn, which changes the static SessionData. The tests therefore depend
 * on the constructor closing any session left behind and on Dispose popping every popup. Commands
 * return before the server answers, so each check first polls with RaceScreen.Wait and then reads
 * the message on the top popup. The "App data" collection keeps these tests from running alongside
 * the other tests that share the platform and the session.
 */
using Evvilio.Helper;
using Evvilio.Host;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.ViewModels;
using Evvilio.ViewModels.Online;
using Evvilio.Views;
using Evvilio.Views.Online;
using Mopups.Services;
using Newtonsoft.Json;
using SyneDex.Entities;

namespace Evvilio.Tests;

// Sign-in through its page, friends, search and the ranking, on the phone's main thread against the server stand-in.
[Collection("App data")]
public class OnlineFriendsTests : IClassFixture<OnlineServer>, IDisposable
{
    readonly OnlineServer server;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh data folder;
    /// AppPages.Install also sets up the styles and pops any leftover popups.
    /// </summary>
    readonly string folder = AppPages.Install("evvilio-online-");

    public OnlineFriendsTests(OnlineServer server)
    {
        this.server = server;
        // Without this, a sign-in from an earlier test would still be active, and checks such as a
        // null Token after a refused password would not hold.
        SessionData.CloseSession();
    }

    public void Dispose()
    {
        // Leftover popups would sit on top of the stack, and later tests read their message from
        // PopupStack[^1].
        PhonePlatform.Run(() => MopupService.Instance.PopAllAsync());
        // A file still held open leaves the folder behind instead of failing the test.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds the object on the main thread and hands it back synchronously.
    /// </summary>
    static T OnMain<T>(Func<T> make) => PhonePlatform.Run(() => Task.FromResult(make()));

    /// <summary>
    /// Returns as soon as Execute returns, not when the command's asynchronous work ends, which is
    /// why each call is followed by a wait.
    /// </summary>
    static void Execute(Command command, object parameter = null) => PhonePlatform.Run(() => { command.Execute(parameter); return Task.CompletedTask; });

    [Fact]
    public async Task SignInThroughLoginPage_WrongPasswordRefused_AccountKept()
    {
        await OnlineTests.NewAccount(server, "dora", "dora@example.org", "secret1");
        var page = OnMain(() => new LoginPage());
        var vm = (LoginViewModel)page.BindingContext;
        var form = (UserLogin)vm.Data;

        form.UserName = "dora";
        form.Password = "wrong";
        Execute(vm.LoginCommand);
        RaceScreen.Wait(() => MopupService.Instance.PopupStack.Count > 0, "the error");
        Assert.Equal(ResourceManagerHelper.GetTranslation("Login_07"), MopupService.Instance.PopupStack[^1].FindByName<Label>("lblMessage").Text);
        // A refused sign-in leaves no token in the session.
        Assert.Null(SessionData.Token);

        form.Password = "secret1";
        Execute(vm.LoginCommand);
        RaceScreen.Wait(() => SessionData.IsOnline, "the sign-in");
        var stored = await new UserDBController().Get();
        // The signed-in user is stored in the local database under the same GUID, but with no
        // password in it.
        Assert.Equal(SessionData.Logged_User.ID, stored.GUID);
        Assert.Null(stored.pwdhass);
        // The credentials are kept in secure storage as Base64 of "user;password", here
        // "dora;secret1".
        Assert.Equal("dora;secret1", CryptoProvider.Base64Decode(await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(nameof(UserDB.pwdhass))));
    }

    // The next start signs the stored account in again (the main menu's CheckLogin), whole passwords with a ';' too.
    [Fact]
    public async Task TheNextStart_SignsTheStoredAccountIn_SemicolonInThePassword()
    {
        await OnlineTests.NewAccount(server, "semi", "semi@example.org", "se;cret1");
        var login = (LoginViewModel)OnMain(() => new LoginPage()).BindingContext;
        ((UserLogin)login.Data).UserName = "semi";
        ((UserLogin)login.Data).Password = "se;cret1";
        Execute(login.LoginCommand);
        RaceScreen.Wait(() => SessionData.IsOnline, "the sign-in");
        // With the session closed, CheckLogin can only succeed by reading the stored credentials.
        SessionData.CloseSession();

        // Not the whole menu: a MainPage built here stays hooked to the app's static events for the later tests.
        var menu = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(MainPageViewModel));
        // The object has no constructor run and all fields at their defaults, so this works only
        // while CheckLogin needs none of them.
        var checkLogin = typeof(MainPageViewModel).GetMethod("CheckLogin", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // The stored value is "semi;se;cret1", so the sign-in succeeds only if the password is
        // read as everything after the first ';'.
        Assert.True(PhonePlatform.Run(() => (Task<bool>)checkLogin.Invoke(menu, null)));
        Assert.Equal("semi", SessionData.Logged_User.UserName);
    }

    [Fact]
    public async Task ForgottenPassword_ThroughItsPage_CodeTypedInSmallLetters()
    {
        await OnlineTests.NewAccount(server, "pia", "pia@example.org", "secret1");
        var page = OnMain(() => new ForgotPasswordPage());
        var vm = (ForgotPasswordViewModel)page.BindingContext;
        vm.Email = "pia@example.org";
        Execute(vm.ForgotCommand);
        // MailedCode yields "" until a code has been mailed to the address; .Result blocks on each
        // poll.
        RaceScreen.Wait(() => server.MailedCode("pia@example.org").Result != "", "the code mailed");

        string code = await server.MailedCode("pia@example.org");
        PhonePlatform.Run(() =>
        {
            // The server's codes use capitals and digits (State.NewCode), so this checks that a
            // code typed in small letters is still accepted.
            page.FindByName<Entry>("TokenEditor1").Text = code.ToLowerInvariant();
            (vm.Password, vm.RepeatPassword) = ("forgot1", "forgot1");
            vm.ForgotValidateCommand.Execute(null);
            return Task.CompletedTask;
        });
        RaceScreen.Wait(() => MopupService.Instance.PopupStack.Count > 0, "the answer");
        Assert.Equal(ResourceManagerHelper.GetTranslation("ForgotPassword_1"), MopupService.Instance.PopupStack[^1].FindByName<Label>("lblMessage").Text);
        // The new password now signs in.
        Assert.True(await OnlineTests.SignIn("pia", "forgot1"));
    }

    [Fact]
    public async Task ForgottenPassword_ApostropheInTheAddress_CodeTypedAfterThePasswords()
    {
        await OnlineTests.NewAccount(server, "quim", "o'neil@example.org", "secret1");
        // Creating the account has already mailed an activation code, so the wait below looks for
        // a different, newer code.
        string activation = await server.MailedCode("o'neil@example.org");
        var page = OnMain(() => new ForgotPasswordPage());
        var vm = (ForgotPasswordViewModel)page.BindingContext;
        vm.Email = "o'neil@example.org";
        Execute(vm.ForgotCommand);
        RaceScreen.Wait(() => server.MailedCode("o'neil@example.org").Result != activation, "the code mailed");

        string code = await server.MailedCode("o'neil@example.org");
        PhonePlatform.Run(() =>
        {
            (vm.Password, vm.RepeatPassword) = ("forgot1", "forgot1");
            // Unlike the test above, the code is typed after the passwords are set.
            page.FindByName<Entry>("TokenEditor1").Text = code;
            vm.ForgotValidateCommand.Execute(null);
            return Task.CompletedTask;
        });
        RaceScreen.Wait(() => MopupService.Instance.PopupStack.Count > 0, "the answer");
        Assert.Equal(ResourceManagerHelper.GetTranslation("ForgotPassword_1"), MopupService.Instance.PopupStack[^1].FindByName<Label>("lblMessage").Text);
        Assert.True(await OnlineTests.SignIn("quim", "forgot1"));
    }

    [Fact]
    public async Task FriendRequest_AcceptedOrRejected_ListedOnBothSides()
    {
        await OnlineTests.NewAccount(server, "eva", "eva@example.org", "secret1");
        await OnlineTests.NewAccount(server, "fede", "fede@example.org", "secret1");
        await OnlineTests.NewAccount(server, "gina", "gina@example.org", "secret1");
        Assert.True(await OnlineTests.SignIn("fede", "secret1"));
        // fede's GUID is both the target of the requests and the friend that eva must list later.
        string fede = SessionData.Logged_User.GUID;

        foreach (var from in new[] { "eva", "gina" })
        {
            Assert.True(await OnlineTests.SignIn(from, "secret1"));
            // Each request is sent while signed in as its sender, eva and then gina.
            Assert.True(await new ServiceConnect<bool>().PostDataAsync("api/User/AddFriendRequest", JsonConvert.SerializeObject(new AddNewFriendRequest { USERID = fede }), true));
        }

        Assert.True(await OnlineTests.SignIn("fede", "secret1"));
        // The view model as FriendListPage builds it (the page's XAML asks for named font sizes, which the phone
        // platform here does not serve).
        var vm = OnMain(() => new FriendListViewModel(new ContentPage(), null));
        // The list is reloaded from the server for whoever SessionData holds, so this one view
        // model serves each user in turn below.
        PhonePlatform.Run(() => vm.UpdateFriendList());
        Assert.Equal(new[] { "eva", "gina" }, vm.ListData.Where(f => f.IsRequest).Select(f => f.UserName).Order());
        // Pending requests are counted in the session: two here, and no friends yet.
        Assert.Equal(2, SessionData.FriendRequest);
        Assert.Empty(SessionData.FriendList);

        string eva = vm.ListData.Single(f => f.UserName == "eva").FriendID, gina = vm.ListData.Single(f => f.UserName == "gina").FriendID;
        // One answer after the other, as a finger taps them: a reload still running skips the next one.
        Execute(vm.AcceptRequestCommand, eva);
        // The wait is for the accepted friend to appear and for the reload to end, so that the
        // rejection is not skipped.
        RaceScreen.Wait(() => vm.ListData.Any(f => !f.IsRequest) && !vm.IsBusy, "the acceptance");
        Execute(vm.RejectRequestCommand, gina);
        // After both answers only eva remains, now as a friend, and no request is pending.
        RaceScreen.Wait(() => vm.ListData.Count == 1 && !vm.ListData[0].IsRequest && SessionData.FriendRequest == 0, "the answers");
        Assert.Equal(eva, vm.ListData[0].FriendID);
        Assert.Equal(eva, SessionData.FriendList.Single().FriendID);
        Assert.Equal(0, SessionData.FriendRequest);

        Assert.True(await OnlineTests.SignIn("eva", "secret1"));
        PhonePlatform.Run(() => vm.UpdateFriendList());
        // The friendship shows on the sender's side as well.
        Assert.Equal(fede, SessionData.FriendList.Single().FriendID);
        Assert.True(await OnlineTests.SignIn("gina", "secret1"));
        PhonePlatform.Run(() => vm.UpdateFriendList());
        // gina's rejected request leaves her with nothing listed.
        Assert.Empty(vm.ListData);
        Assert.False((bool)vm.Data);
    }

    [Fact]
    public async Task Profile_OwnOffersDeletion_AnothersOffersFriendshipOnly()
    {
        await OnlineTests.NewAccount(server, "rita", "rita@example.org", "secret1");
        await OnlineTests.NewAccount(server, "sara", "sara@example.org", "secret1");
        Assert.True(await OnlineTests.SignIn("sara", "secret1"));
        string sara = SessionData.Logged_User.GUID;
        Assert.True(await OnlineTests.SignIn("rita", "secret1"));
        SessionData.IsOnline = true; // as the sign-in through LoginPage leaves it

        var own = OnMain(() => new UserPage(SessionData.Logged_User.GUID));
        // Only the signed-in user's own profile shows the deletion controls.
        Assert.True(own.FindByName<StackLayout>("deleteStack").IsVisible);
        var other = OnMain(() => new UserPage(sara, false));
        Assert.False(other.FindByName<StackLayout>("deleteStack").IsVisible);
        // Another user's profile has one toolbar item and no deletion.
        Assert.Single(other.ToolbarItems);
    }

    [Fact]
    public async Task Search_ListsOtherUsersByPartOfTheName()
    {
        await OnlineTests.NewAccount(server, "marta", "marta@example.org", "secret1");
        await OnlineTests.NewAccount(server, "martin", "martin@example.org", "secret1");
        await OnlineTests.NewAccount(server, "nuria", "nuria@example.org", "secret1");
        Assert.True(await OnlineTests.SignIn("marta", "secret1"));

        var page = OnMain(() => new SearchFriendPage());
        var vm = (SearchFriendViewModel)page.BindingContext;
        // "MART" matches marta and martin; the test expects only martin, so the match ignores case
        // and leaves out the user who searches.
        Execute(vm.SearchCommand, "MART");
        RaceScreen.Wait(() => vm.ListData.Count > 0 && !vm.IsBusy, "the results");
        Assert.Equal("martin", vm.ListData.Single().UserName);
    }

    [Fact]
    public async Task Ranking_ListsUsersByPoints()
    {
        await OnlineTests.NewAccount(server, "hana", "hana@example.org", "secret1");
        await OnlineTests.NewAccount(server, "ivan", "ivan@example.org", "secret1");
        // Laps as the online race uploads them: ivan is faster on T1 and alone on T2.
        foreach (var (user, track, time) in new[] { ("hana", "T1", 30.0), ("ivan", "T1", 29.0), ("ivan", "T2", 40.0) })
        {
            Assert.True(await OnlineTests.SignIn(user, "secret1"));
            // Each lap is uploaded while signed in as its driver, who takes the track's points.
            Assert.True(await new ServiceConnect<bool>().PostDataAsync("api/Track/AddNewTime", JsonConvert.SerializeObject(new Track_Time { TRACKID = track, Time = time }), true));
        }

        // The view model as OnlineStatisticsPage runs it (its XAML, like FriendListPage's, asks for a named font size).
        var vm = OnMain(() => new OnlineStatisticsViewModel(new ContentPage()));
        Execute(vm.LoadItemsCommand);
        RaceScreen.Wait(() => !vm.IsBusy && vm.ListData.Count > 0, "the ranking");
        Assert.False((bool)vm.Data);
        var ranked = vm.ListData.Where(r => r.User.UserName is "hana" or "ivan").Select(r => (r.User.UserName, r.Points));
        // Traced through State.Points with these laps: on T1 ivan's 29.0 beats hana's 30.0, giving
        // ivan 1+1=2 and hana 1; on T2 ivan is alone, 1; totals ivan 3, hana 1.
        Assert.Equal(new[] { ("ivan", 3m), ("hana", 1m) }, ranked);
        // The whole list, not just these two users, comes in descending order of points.
        Assert.Equal(vm.ListData.Select(r => r.Points).OrderDescending(), vm.ListData.Select(r => r.Points));
    }

    [Fact]
    public async Task ChangePassword_ThroughItsPage_QuotesInThePasswords()
    {
        await OnlineTests.NewAccount(server, "olga", "olga@example.org", "it's_me1");
        Assert.True(await OnlineTests.SignIn("olga", "it's_me1"));
        var page = OnMain(() => new ChangePasswordPage());
        var vm = (ChangePasswordViewModel)page.BindingContext;
        (vm.OldPassword, vm.Password, vm.RepeatPassword) = ("it's_me1", "say \"hi\"", "say \"hi\"");
        Execute(vm.ForgotValidateCommand);
        RaceScreen.Wait(() => MopupService.Instance.PopupStack.Count > 0, "the answer");
        // A change of password answers with the same message as a recovery.
        Assert.Equal(ResourceManagerHelper.GetTranslation("ForgotPassword_1"), MopupService.Instance.PopupStack[^1].FindByName<Label>("lblMessage").Text);
        // Only the new password, quotes included, signs in.
        Assert.True(await OnlineTests.SignIn("olga", "say \"hi\""));
    }
}
