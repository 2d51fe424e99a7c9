/*
 * Hosts StandInServer on a loopback address and points the app's "webapiurl" resource at it, so
 * ServiceConnect calls from the tests reach that server. OnlineTests shares one server across its
 * tests and closes the static session in its constructor, so each test starts signed out.
 * Register, Activate and SignIn make the same requests the app makes. NewAccount chains
 * registration and activation, reading the activation code back from the server's test mail
 * endpoint. The tests cover the account lifecycle (register, activate, sign in, recover or change
 * the password, log out, deactivate) and how PurchaseService.online follows recorded purchases.
 */
using Evvilio.Models;
using Evvilio.Server;
using Evvilio.Services;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Plugin.InAppBilling;

namespace Evvilio.Tests;

/// <summary>The server stand-in on a free loopback port, with the app's "webapiurl" pointing at it.</summary>
public sealed class OnlineServer : IAsyncLifetime
{
    private WebApplication app;
    public string Url;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so the real address is known only
        // after the server starts.
        app = StandInServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        // Once StartAsync has run, app.Urls holds the bound address, and the first entry is used.
        Url = app.Urls.First();
        // No Application may exist in the test host, so one is created to give the resource
        // dictionary a home.
        Application.Current ??= new Application();
        // xUnit runs InitializeAsync before any test in the class, so the resource is set before
        // the first request.
        Application.Current.Resources["webapiurl"] = Url + "/Api";
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    /// <summary>The last code the server "mailed" to an address.</summary>
    public async Task<string> MailedCode(string email) => await new HttpClient().GetStringAsync($"{Url}/test/mail?to={Uri.EscapeDataString(email)}");
}

[Collection("App data")]
public class OnlineTests : IClassFixture<OnlineServer>
{
    private readonly OnlineServer server;

    public OnlineTests(OnlineServer server)
    {
        this.server = server;
        // SessionData is static, so closing it drops any token left by a previous test.
        SessionData.CloseSession();
    }

    internal static Task<bool> Register(string user, string email, string password) =>
        new ServiceConnect<bool>().PostDataAsync("api/Profile/Add", JsonConvert.SerializeObject(new ProfileSerialized
        {
            UserName = user, NameSurname = "Ana Ruiz", FirstName = "Ruiz", Birthday = new DateTime(1990, 5, 1), Email = email, Password = password
        }), true);

    internal static Task<bool> Activate(string email, string code) =>
        new ServiceConnect<bool>().PostDataAsync("api/Profile/Activate", JsonConvert.SerializeObject(new ActivateModel { email = email, token = code }), true);

    /// <summary>Sign-in as LoginViewModel does it: the token, then the profile.</summary>
    internal static async Task<bool> SignIn(string user, string password)
    {
        // The password grant is sent as a form-encoded body. Escaping keeps characters such as '&'
        // in a name or password from splitting the form fields.
        var response = await new ServiceConnect<List<User>>().POST_URL_ENCODED("Token", $"grant_type=password&username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(password)}");
        // A refused token request (wrong password, account not activated or account deactivated)
        // ends the sign-in here.
        if (!response.IsSuccessStatusCode)
            return false;
        // The token is stored before the profile request, because that request is made with the
        // current session.
        SessionData.Token = JsonConvert.DeserializeObject<Login>(await response.Content.ReadAsStringAsync()).access_token;
        SessionData.Logged_User = await new ServiceConnect<User>().RefreshDataAsync("api/Profile/Get", "", true);
        // If the profile comes back null, the sign-in counts as failed even though a token was
        // issued.
        return SessionData.Logged_User != null;
    }

    internal static async Task NewAccount(OnlineServer server, string user, string email, string password)
    {
        // Asserting inside the helper makes a failed setup stop the test at its real cause.
        Assert.True(await Register(user, email, password));
        Assert.True(await Activate(email, await server.MailedCode(email)));
    }

    [Fact]
    public async Task Register_Activate_SignIn_WrongPasswordRefused()
    {
        var exists = new ServiceConnect<bool>();
        // The name is unknown before registration and known after it. A second registration with
        // the same name and a different email is refused.
        Assert.False(await exists.RefreshDataAsync("api/Profile/UserExist?user=ana", "", true));
        Assert.True(await Register("ana", "ana@example.org", "secret1"));
        Assert.True(await exists.RefreshDataAsync("api/Profile/UserExist?user=ana", "", true));
        Assert.True(await exists.RefreshDataAsync("api/Profile/EmailExist?email=ana@example.org", "", true));
        Assert.False(await Register("ana", "other@example.org", "secret1"));

        // Sign-in is refused until the account is activated, and a wrong activation code is
        // refused.
        Assert.False(await SignIn("ana", "secret1"));
        Assert.False(await Activate("ana@example.org", "WRONG"));
        Assert.True(await Activate("ana@example.org", await server.MailedCode("ana@example.org")));

        Assert.False(await SignIn("ana", "secret2"));
        Assert.True(await SignIn("ana", "secret1"));
        Assert.Equal("ana@example.org", SessionData.Logged_User.Email);
        Assert.Equal("Ana Ruiz", SessionData.Logged_User.Name);
        Assert.False(SessionData.Logged_User.IsSubscribed);
    }

    [Fact]
    public async Task ForgottenAndChangedPassword()
    {
        await NewAccount(server, "bea", "bea@example.org", "secret1");
        var sc = new ServiceConnect<bool>();
        // An unknown email is refused. The bodies are JSON written with single quotes.
        Assert.False(await sc.PostDataAsync("/api/Profile/ForgotPasswordStart", "{Email:'nobody@example.org'}"));
        Assert.True(await sc.PostDataAsync("/api/Profile/ForgotPasswordStart", "{Email:'bea@example.org'}"));
        // The code read here is the one mailed by the accepted ForgotPasswordStart request.
        string code = await server.MailedCode("bea@example.org");
        Assert.False(await sc.PostDataAsync("/api/Profile/Recovery", "{'email':'bea@example.org','token':'XXXXX','newPassword':'forgot1'}"));
        Assert.True(await sc.PostDataAsync("/api/Profile/Recovery", "{'email':'bea@example.org','token':'" + code + "','newPassword':'forgot1'}"));
        // After recovery the old password no longer works and the new one does.
        Assert.False(await SignIn("bea", "secret1"));
        Assert.True(await SignIn("bea", "forgot1"));

        // ChangePassword uses the session from the last successful sign-in, and a wrong old
        // password is refused.
        Assert.False(await sc.PostDataAsync("/api/Profile/ChangePassword", "{'oldPassword':'wrong','newPassword':'changed1'}", true));
        Assert.True(await sc.PostDataAsync("/api/Profile/ChangePassword", "{'oldPassword':'forgot1','newPassword':'changed1'}", true));
        Assert.True(await SignIn("bea", "changed1"));
    }

    [Fact]
    public async Task LogOut_ThenDeleteAccount()
    {
        await NewAccount(server, "carla", "carla@example.org", "secret1");
        Assert.True(await SignIn("carla", "secret1"));
        // With the session closed there is no token: the profile comes back null and deactivation
        // is refused.
        SessionData.CloseSession();
        Assert.Null(await new ServiceConnect<User>().RefreshDataAsync("api/Profile/Get", "", true));
        Assert.False(await new ServiceConnect<bool>().PostDataAsync("api/Profile/Desactivate", "", true));

        Assert.True(await SignIn("carla", "secret1"));
        // After deactivation the profile comes back null even with the same token, and signing in
        // again is refused.
        Assert.True(await new ServiceConnect<bool>().PostDataAsync("api/Profile/Desactivate", "", true));
        Assert.Null(await new ServiceConnect<User>().RefreshDataAsync("api/Profile/Get", "", true));
        Assert.False(await SignIn("carla", "secret1"));
    }

    [Fact]
    public async Task Purchase_RefusedUnpaid_FoundOnceRecorded()
    {
        // The flag is static and shared across the collection, so it is set here and reset at the
        // end.
        PurchaseService.online = false;
        Assert.False(await PurchaseService.PurchaseItem("paddockpass", ItemType.Subscription));
        // With no recorded purchase of either product, the check leaves the flag false.
        await PurchaseService.WasItemPurchased(new[] { "paddockpass", "paddockpassyear" }, ItemType.Subscription);
        Assert.False(PurchaseService.online);

        ((InAppBillingImplementation)CrossInAppBilling.Current).RecordPurchase("paddockpassyear", ItemType.Subscription);
        // Recording just one of the listed products is enough to turn the flag on.
        await PurchaseService.WasItemPurchased(new[] { "paddockpass", "paddockpassyear" }, ItemType.Subscription);
        Assert.True(PurchaseService.online);
        PurchaseService.online = false;
    }
}
