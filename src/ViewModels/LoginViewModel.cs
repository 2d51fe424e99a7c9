/*
 * Runs a login page. The constructor wires four commands, finds the named button and navigation
 * bar on the page it is given, and keeps that page for navigation. ExecuteLoadItemsCommand puts an
 * empty UserLogin in Data. OnLoginCommand posts the entered credentials to the "Token" endpoint
 * and keeps the returned access token. It then fetches the profile, copies it into the stored user
 * record and into SessionData, sends messages and pops the page. Failures show an error dialog,
 * and the two other commands push the forgot-password and register pages.
 */
using Mopups.Services;
using Newtonsoft.Json;
using Evvilio.Controls;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using Evvilio.Views.Online;
using System.Collections.ObjectModel;

namespace Evvilio.ViewModels;

public class LoginViewModel : BaseViewModel<User>
{
    public Command LoadItemsCommand { get; set; }
    public Command LoginCommand { get; set; }
    public Command ForgotCommand { get; set; }
    public Command RegisterCommand { get; set; }
    /// <summary>
    /// The page passed to the constructor, used for control lookups and for all navigation.
    /// </summary>
    public ContentPage? Context;
    private ButtonWithActivityIndicator? LoginButton;

    public LoginViewModel(ContentPage v)
    {
        LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        LoginCommand = new Command(async () => await OnLoginCommand());
        ForgotCommand = new Command(async () => await OnForgotCommand());
        RegisterCommand = new Command(async () => await OnRegisterCommand());

        Context = v;
        // OnLoginCommand sets and clears this button's IsBusy around each attempt.
        LoginButton = Context.FindByName<ButtonWithActivityIndicator>("ProcessButton");

        CustomNavigationBar CustomNavigation = Context.FindByName<CustomNavigationBar>("CustomNavigation");
        ObservableCollection<NavigationBarCommand> commands = new ObservableCollection<NavigationBarCommand>();
        // The collection is empty, so the bar shows no extra commands.
        CustomNavigation.Initialize(true, ResourceManagerHelper.GetTranslation("DriversPage_Title"), commands);
    }

    protected override async Task ExecuteLoadItemsCommand()
    {
        // Skips reentry while a load runs, and the finally block clears IsBusy even if creation
        // throws.
        if (IsBusy) return;

        IsBusy = true;

        try
        {
            // OnLoginCommand reads its fields through `Data as UserLogin`, so this must run before
            // a login.
            Data = new UserLogin();
        }
        catch (Exception ex)
        {
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task OnLoginCommand()
    {
        try
        {
            LoginButton.IsBusy = true;
            ServiceConnect<List<User>> sc = new ServiceConnect<List<User>>();

            // Each value is escaped and null becomes empty, so the username "a b&c" is sent as
            // "a%20b%26c".
            HttpResponseMessage response = await sc.POST_URL_ENCODED("Token", $"grant_type=password&username={ Uri.EscapeDataString((Data as UserLogin).UserName ?? string.Empty) }&password={ Uri.EscapeDataString((Data as UserLogin).Password ?? string.Empty) }");
            if (response.IsSuccessStatusCode)
            {
                Login logged = JsonConvert.DeserializeObject<Login>(await response.Content.ReadAsStringAsync());
                SessionData.Token = logged.access_token;

                // Holds only the typed username until the profile arrives.
                SessionData.Logged_User = new User();
                SessionData.Logged_User.UserName = (Data as UserLogin).UserName;

                //Get Profile
                ServiceConnect<User> sc_u = new ServiceConnect<User>();
                var userResult = await sc_u.RefreshDataAsync("api/Profile/Get", "", true);
                // On a null profile nothing more happens: no dialog and no navigation, though the
                // token and Logged_User are already set.
                if (userResult != null)
                {
                    //Save Data in DB
                    UserDBController userDDBB = new UserDBController();
                    UserDB rUser = await userDDBB.Get();

                    // Read before GUID is overwritten, since an empty stored GUID selects Insert
                    // rather than Update below.
                    var NEW = string.IsNullOrEmpty(rUser.GUID);
                    rUser.GUID = userResult.GUID;
                    rUser.UserName = userResult.UserName;
                    rUser.Name = userResult.Name;
                    rUser.Birthday = userResult.Birthday;
                    rUser.FirstName = userResult.FirstName;
                    rUser.Image = userResult.Image;
                    rUser.Email = userResult.Email;

                    // The password goes to the phone's secure storage, not to the database.
                    await SecureStorage.Default.SetAsync(nameof(UserDB.pwdhass), CryptoProvider.Base64Encode($"{rUser.UserName};{(Data as UserLogin).Password.ToString()}"));
                    // Clearing pwdhass keeps the value out of the database record. SecureStorage
                    // instead holds Base64Encode of "username;password" (for example "ann;pw")
                    // under the key named after this field.
                    rUser.pwdhass = null;

                    if (NEW)
                        await userDDBB.Insert(rUser);
                    else
                        await userDDBB.Update(rUser);

                    // The session user's ID is the profile GUID.
                    SessionData.Logged_User.ID = rUser.GUID;
                    SessionData.Logged_User.Name = userResult.Name;
                    SessionData.Logged_User.FirstName = userResult.FirstName;
                    SessionData.Logged_User.Birthday = userResult.Birthday;
                    SessionData.Logged_User.UserName = userResult.UserName;
                    SessionData.Logged_User.Image = userResult.Image;
                    SessionData.Logged_User.Email = userResult.Email;
                    SessionData.Premium = userResult.Premium;
                    SessionData.IsSubscribed = userResult.IsSubscribed;

                    //Subscribe
                    if (SessionData.IsSubscribed)
                    {
                        // Only subscribed users flag PurchaseService online and send
                        // PURCHASE_PADDOCK.
                        PurchaseService.online = true;
                        MessagingCenter.Send<PurchasePage>(new PurchasePage(), "PURCHASE_PADDOCK");
                    }

                    // Set before the FRIEND_REFRESH and ONLINE_CONNECTED messages are sent.
                    SessionData.IsOnline = true;
                    MessagingCenter.Send(new SyneDex.Entities.Friend(), "FRIEND_REFRESH");
                    MessagingCenter.Send(new SyneDex.Entities.Friend(), "ONLINE_CONNECTED");

                    // Returns to the page below once everything is stored.
                    await Context.Navigation.PopAsync();
                }
            }
            else
            {
                // A non-success status from the token request shows the Login_07 text.
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("Login_07"), false, true));
            }
        }
        catch (Exception ex)
        {
            // Any exception in the steps above shows the SearchFriend_0 text instead.
            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("SearchFriend_0"), false, true));
        }
        finally
        {
            // Runs on every path, so the button never stays busy.
            LoginButton.IsBusy = false;
        }
    }

    /// <summary>
    /// Pushed onto the stack above the login page.
    /// </summary>
    private async Task OnForgotCommand()
    {
        //GO to Forgot Password Page
        await Context.Navigation.PushAsync(new ForgotPasswordPage());
    }

    private async Task OnRegisterCommand()
    {
        // Pushed onto the stack above the login page.
        await Context.Navigation.PushAsync(new RegisterPage());
    }
}
