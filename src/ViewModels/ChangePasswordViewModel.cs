/*
 * Backs a change-password page. It holds the old, new and repeated password values bound from the
 * page, and recomputes a ValidatedForm flag whenever the new or repeated value changes.
 * ForgotValidateCommand checks the new password's format, posts both passwords as JSON to the
 * profile endpoint and, on success, stores the new credentials in secure storage, clears the hash
 * on the local user record, shows a confirmation and pops the page. The page passed to the
 * constructor supplies a control named ProcessButton, whose busy state the command toggles around
 * the request.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json;
using Mopups.Services;
using Evvilio.Helper;
using Evvilio.Providers;
using Evvilio.Services;
using Evvilio.Views;
using Evvilio.Models.Database;
using Microsoft.Maui.Controls;
using Evvilio.Controls;

namespace Evvilio.ViewModels
{
    public class ChangePasswordViewModel : MasterViewModel
    {
        /// <summary>
        /// Control ContentPage donde esta el control.
        /// </summary>
        public ContentPage Context;
        private ButtonWithActivityIndicator ProcessButton;

        public string OldPassword
        {
            get { return oldPassword; }
            set { SetProperty(ref oldPassword, value); }
        }

        public string Password
        {
            get { return password; }
            set { SetProperty(ref password, value); ValidatedForm = ValidateFormData(); }
        }

        /// <summary>
        /// Control de si el password introducido es valido
        /// </summary>
        public string RepeatPassword
        {
            get { return repeatPassword; }
            set { SetProperty(ref repeatPassword, value); ValidatedForm = ValidateFormData(); }
        }

        private string oldPassword = string.Empty;
        public string password = string.Empty;
        public string repeatPassword = string.Empty;


        //verificar si la información en el formulario es valida
        public bool ValidatedForm
        {
            get => this.validatedForm;
            set => SetProperty(ref validatedForm, value);
        }

        private bool validatedForm = true;

        /// <summary>
        /// Both values blank counts as valid, so the form is not flagged before the user types.
        /// Both filled must match with an exact, case-sensitive string comparison. One filled and
        /// the other blank is invalid: "abc"/"" gives false, and "abc"/"abc" gives true.
        /// </summary>
        private bool ValidateFormData()
        {
            //verificar si el password es vacio
            if (string.IsNullOrWhiteSpace(Password) && string.IsNullOrWhiteSpace(RepeatPassword))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(Password) && !string.IsNullOrWhiteSpace(RepeatPassword))
            {
                if (Password == RepeatPassword)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        public Command LoadItemsCommand { get; set; }

        public Command ForgotValidateCommand { get; set; }


        /// <summary>
        /// Constructor de la clase.
        /// </summary>
        public ChangePasswordViewModel(ContentPage v)
        {
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            ForgotValidateCommand = new Command(async () => await OnForgotValidateCommand());

            Context = v;

            // The button is looked up by its name in the page, and the command later sets IsBusy
            // on it inside the try and the finally.
            ProcessButton = Context.FindByName<ButtonWithActivityIndicator>("ProcessButton");


        }

        protected override async Task ExecuteLoadItemsCommand()
        {

        }


        async Task OnForgotValidateCommand()
        {
            try
            {
                // The format check runs before the match check, and on failure it returns before
                // the button is marked busy. The finally block still sets IsBusy to false.
                if (! ValidatorProvider.PasswordValidator(password))
                {
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_17")));
                    return;
                }

                ProcessButton.IsBusy = true;


                var wsGeneral = new ServiceConnect<bool>();
                // Serializing each string gives a quoted, escaped JSON string, so quotes or
                // backslashes in a password keep the body valid. With the braces added at the
                // call, the body is {"oldPassword":"...","newPassword":"..."}.
                var parms = string.Format("\"oldPassword\":{0},\"newPassword\":{1}", JsonSerializer.Serialize(oldPassword), JsonSerializer.Serialize(Password));


                // When the two new values do not match, no request is sent and no dialog is shown.
                if (ValidatedForm)
                    if (await wsGeneral.PostDataAsync("/api/Profile/ChangePassword", "{" + parms + "}", true))
                    {
                        //Cambiamos el password en local
                        var ctr = new UserDBController();
                        var usr = await ctr.Get();

                        // The stored value is the Base64 of "username;newpassword", kept under the
                        // key named after the pwdhass property. The record's pwdhass is then set
                        // to null before the record is updated.
                        await SecureStorage.Default.SetAsync(nameof(UserDB.pwdhass), CryptoProvider.Base64Encode(string.Format("{0};{1}", usr.UserName, Password)));
                        usr.pwdhass = null;
                        await ctr.Update(usr);



                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("SettingsPage_12"), ResourceManagerHelper.GetTranslation("ForgotPassword_1")));
                        await Context.Navigation.PopAsync();
                    }
                    else
                        await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Error"), ResourceManagerHelper.GetTranslation("RegisterPage_25")));


            }
            catch (Exception ex)
            {
                // Any exception ends the command without a dialog, and the finally block still
                // clears the busy state.
                return;
            }
            finally
            {
                ProcessButton.IsBusy = false;
            }
        }
    }
}
