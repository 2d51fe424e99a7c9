/*
 * Backs the registration page. The constructor wires the commands, looks up the page's
 * ProcessButton and navigation bar by name, and seeds Data with an empty Profile that the form
 * fills in. Next validates that profile in a fixed order, showing an error dialog and stopping at
 * the first failure: the local checks run first, then two server lookups for an existing user name
 * and email, then the terms checkbox. Once all of them pass, it posts a trimmed copy of the
 * profile and, on success, moves to the token page with the same Profile. Loading sets the
 * birth-date picker's range, and cancel pops the shell's navigation stack.
 */
using CommunityToolkit.Maui;
using Evvilio.Controls;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.Views.NavigationBar;
using Evvilio.Helper;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Mopups.Services;
using Evvilio.Providers;
using Evvilio.Views;
using Evvilio.Views.Online;

namespace Evvilio.ViewModels.Online
{
    public class RegisterViewModel : BaseViewModel<object>
    {
        public ContentPage Context;

        private ButtonWithActivityIndicator LoginButton;

        public Command LoadItemsCommand { get; set; }
        public Command NextCommand { get; set; }
        public Command CancelCommand { get; set; }
        public Command OpenTermsLinkCommand { get; set; }

        public RegisterViewModel(ContentPage v)
        {
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            NextCommand = new Command(async () => await Next());
            CancelCommand = new Command(async () => await _Cancel());
            OpenTermsLinkCommand = new Command(async () => await _OpenTermsLinkCommand());

            Context = v;

            // The page must contain an element named ProcessButton, because Next toggles its busy
            // state around the post.
            LoginButton = Context.FindByName<ButtonWithActivityIndicator>("ProcessButton");
    
            // Strings start empty rather than null so the Length checks in Next work before the
            // user types; the birthday starts at now, which the age check rejects until it is
            // changed.
            Data = new Profile(){
                UserName = string.Empty,
                FirstName = string.Empty,
                EmailRepeat = string.Empty,
                NameSurname =string.Empty,
                Birthday = DateTime.Now,
                Password = string.Empty,
                RepeatPassword = string.Empty,
                Email = string.Empty,
                CheckConditions = false

            };

            CustomNavigationBar ca = Context.FindByName<CustomNavigationBar>("CustomNavigation");
            ObservableCollection<NavigationBarCommand> commands = new ObservableCollection<NavigationBarCommand>();
           
            // The empty command collection leaves the navigation bar with no command buttons; the
            // title comes from RegisterPage_1, on a transparent background.
            ca.Initialize(true, ResourceManagerHelper.GetTranslation("RegisterPage_1"),commands,Colors.Transparent);
        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            //On any process to avoid calling more than once
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                DatePicker datePicker = Context.FindByName<DatePicker>("dateBornDate");
                // Allows birth dates from 100 years ago up to today, both taken at load time.
                datePicker.MinimumDate= DateTime.Now.AddYears(-100);
                datePicker.MaximumDate = DateTime.Now;
            }
            catch (Exception e)
            {
                //ignored
            }
            finally
             {
                IsBusy = false;
            } 
        }
        
        private async Task _OpenTermsLinkCommand()
        {
            try
            {
                // Opens the privacy page in the system's preferred browser; a failure to launch is
                // swallowed.
                await Browser.OpenAsync("http://www.brand.example/politica-privacidad/", BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception e)
            {
                //ignored
            }
        }

        private async Task Next()
        {
           // Data is typed as object, so this cast requires it to still hold the Profile set in
           // the constructor.
           Profile form =(Profile) Data;

           // Passwords are compared before their strength is checked, and emails before their
           // format, so a mismatch is reported first.
           if (form.Password != form.RepeatPassword)
           {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_16")));
                return;
           }
           
           if (ValidatorProvider.PasswordValidator(form.Password) == false)
           {
               await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_17")));
               return;
           }
           
           if (form.Email != form.EmailRepeat)
           {
               await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_18")));
               return;
           }

           
           if (ValidatorProvider.EmailValidator(form.Email) == false)
           {
               await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_19")));
               return;
           }
           
           if (form.NameSurname.Length < 1)
           {
               await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_20")));
               return;
           }
           
           if (form.FirstName.Length < 1)
           {
               await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_20")));
               return;
           }
           
           // Rejects anyone younger than 14: a birthday 13 years ago has more ticks than now minus
           // 14 years, so it fails the check.
           if (form.Birthday.Ticks>DateTime.Now.AddYears(-14).Ticks)
           {
               await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_21")));
               return;
           }
           
            ServiceConnect<bool> connect = new ServiceConnect<bool>();
            
          
           // The server answers true when the user name is already taken; the name and email are
           // appended to the query string as typed.
           if (await connect.RefreshDataAsync("api/Profile/UserExist?user=" + form.UserName, "",true))
           {
               await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_32")));
               return;
           }
           
           // A fresh ServiceConnect is used for the email lookup and then reused for the final
           // post.
           connect = new ServiceConnect<bool>();
           
           if (await connect.RefreshDataAsync("api/Profile/EmailExist?email=" + form.Email, "",true))
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_22")));
                return;
           }
           
           // The terms box is checked only after both server lookups have run.
           if (form.CheckConditions == false)
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_23")));
                return;
            }
           

            var _config = (Profile)Data;

             // Only the fields the server needs are copied; the repeat fields and the terms flag
             // stay on the local Profile.
             var profile = new ProfileSerialized()
             {
                 UserName = _config.UserName,
                 NameSurname = _config.NameSurname,
                 FirstName = _config.FirstName,
                 Birthday = _config.Birthday,
                 Email = _config.Email,
                 Password = _config.Password,
     
             };
            
            try{
                
                LoginButton.IsBusy = true;

                // A false result and a thrown exception both end in the same RegisterPage_25 error
                // dialog.
                if (await connect.PostDataAsync("api/Profile/Add", JsonConvert.SerializeObject(profile),true))
                {
                    // On success the same Profile instance, not the serialized copy, is handed to
                    // the token page.
                    await Context.Navigation.PushAsync(new RegisterTokenPage((Profile)Data));
                }
                else
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_25")));
                }

            }
            catch (Exception e)
            {
                await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_25")));

            }
            finally
            {

                // Runs on every path, so the button leaves its busy state whether the post
                // succeeded, failed or threw.
                LoginButton.IsBusy = false;
            }
            
          
   
        }

        private async Task _Cancel()
        {
            // Uses the Shell's navigation stack rather than the page's own.
            await Shell.Current.Navigation.PopAsync();
        }

    }
}
