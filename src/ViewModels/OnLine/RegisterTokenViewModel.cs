/*
 * Runs an activation-code page where the user types a code split across five editor fields,
 * checking it against a server for the profile's email. The constructor looks up named controls on
 * the page and wires text-change handlers so that filling a field moves focus to the next one.
 * Validation joins the five fields into one token, posts it with the email as JSON, and then
 * either returns to the root page with a confirmation dialog or shows an error dialog. The process
 * button's busy flag covers the whole request.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Mopups.Services;
using Newtonsoft.Json;
using Evvilio.Controls;
using Evvilio.Models;
using Evvilio.Renderers;
using Evvilio.Services;
using Evvilio.Views;
using SkiaSharp;

namespace Evvilio.ViewModels.OnLine;

public class RegisterTokenViewModel : MasterViewModel
{
    /// <summary>
    /// The page is used both to find controls by name and to navigate after a successful
    /// activation.
    /// </summary>
    public ContentPage Context;
    
    private BorderlessEditor tokenEditor1;
    private BorderlessEditor tokenEditor2;
    private BorderlessEditor tokenEditor3;
    private BorderlessEditor tokenEditor4;
    private BorderlessEditor tokenEditor5;
    private ButtonWithActivityIndicator LoginButton;
    
    /// <summary>
    /// Supplies the email sent with the token.
    /// </summary>
    private Profile profile;
    
    
    public Command LoadItemsCommand { get; set; }
    
    public Command ValidateCommand { get; set; }
    
    public Command NextCommand { get; set; }

    /// <summary>
    /// The page must contain controls named ProcessButton and TokenEditor1 through TokenEditor5, or
    /// the lookups return null and subscribing to TextChanged throws.
    /// </summary>
    public RegisterTokenViewModel(ContentPage v, Profile user)
    {
        
        LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        ValidateCommand = new Command(async () => await _ValidateCommand());

        Context = v;
        LoginButton = Context.FindByName<ButtonWithActivityIndicator>("ProcessButton") as ButtonWithActivityIndicator;
        profile = user;
        tokenEditor1 = Context.FindByName<BorderlessEditor>("TokenEditor1");
        // The handlers chain focus 1→2→3→4→5, so typing a character in one field jumps the cursor
        // to the next.
        tokenEditor1.TextChanged += TokenEditor1_TextChanged;
        tokenEditor2 = Context.FindByName<BorderlessEditor>("TokenEditor2");
        tokenEditor2.TextChanged += TokenEditor2_TextChanged;
        tokenEditor3 = Context.FindByName<BorderlessEditor>("TokenEditor3");
        tokenEditor3.TextChanged += TokenEditor3_TextChanged;
        tokenEditor4 = Context.FindByName<BorderlessEditor>("TokenEditor4");
        tokenEditor4.TextChanged += TokenEditor4_TextChanged;
        tokenEditor5 = Context.FindByName<BorderlessEditor>("TokenEditor5");

    }

    /// <summary>
    /// Focus only moves forward on non-empty text; clearing a field leaves focus where it is.
    /// </summary>
    private void TokenEditor4_TextChanged(object sender, TextChangedEventArgs e)
    {
        if(!string.IsNullOrEmpty(tokenEditor4.Text))tokenEditor5.Focus();
    }

    private void TokenEditor3_TextChanged(object sender, TextChangedEventArgs e)
    {
        if(!string.IsNullOrEmpty(tokenEditor3.Text))tokenEditor4.Focus();
    }

    private void TokenEditor2_TextChanged(object sender, TextChangedEventArgs e)
    {
        if(!string.IsNullOrEmpty(tokenEditor2.Text))tokenEditor3.Focus();
    }

    private void TokenEditor1_TextChanged(object sender, TextChangedEventArgs e)
    {
        if(!string.IsNullOrEmpty(tokenEditor1.Text))tokenEditor2.Focus();
    }

    protected override async Task ExecuteLoadItemsCommand()
    {
        // Returns early if a load is already running; the finally block resets IsBusy even when an
        // exception is thrown.
        if(IsBusy)
            return;

        IsBusy = true;
        try
        {
            
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ExecuteValidateCommand()
    {
        
    }
    
    private async Task _ValidateCommand()
    {
        try
        {
            // Marks the button busy before any work, and the finally block clears it on every
            // path.
            LoginButton.IsBusy = true;
            ActivateModel am = new ActivateModel();
            am.email = profile.Email;
            // For example, fields "4", "7", "1", "9", "2" give the token "47192"; a null field
            // adds nothing, so the token gets shorter.
            am.token = string.Format("{0}{1}{2}{3}{4}", tokenEditor1.Text, tokenEditor2.Text, tokenEditor3.Text, tokenEditor4.Text,tokenEditor5.Text);
            ServiceConnect<bool> serviceConnect = new ServiceConnect<bool>();
            bool response = await serviceConnect.PostDataAsync("api/Profile/Activate", JsonConvert.SerializeObject(am), true);
            if (response == true)
            {
                // Pops back to the root page before pushing the popup, so the confirmation appears
                // over the root page.
                await Context.Navigation.PopToRootAsync();
                await MopupService.Instance.PushAsync(new CustomDialogPage(Helper.ResourceManagerHelper.GetTranslation("SettingsPage_12", false),
                    Helper.ResourceManagerHelper.GetTranslation("RegisterPage_27", false),
                    false,
                    true), true);
            }
            else
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(Helper.ResourceManagerHelper.GetTranslation("General_ERROR", false), 
                    Helper.ResourceManagerHelper.GetTranslation("RegisterPage_28", false), 
                    false, 
                    true), true);
            }
        }
        catch (Exception e)
        {
            // Any exception, such as a failed request or a deserialization error, shows this
            // single generic error message.
            await MopupService.Instance.PushAsync(new CustomDialogPage(Helper.ResourceManagerHelper.GetTranslation("General_ERROR", false), 
                Helper.ResourceManagerHelper.GetTranslation("RegisterPage_25", false), 
                false, 
                true), true);
        }
        finally
        {
            LoginButton.IsBusy = false;
        }
    }
}
