/*
 * Runs a two-step password recovery page. The first step posts the entered email to start
 * recovery; the second posts the token and new password to finish it. The Token, Password and
 * RepeatPassword setters each re-run ValidateFormData, so ValidatedForm always reflects the
 * current second-step input. The view model looks up named controls on the page passed to its
 * constructor and moves between the steps by resizing, scrolling and hiding them. Validation
 * failures appear as popup dialogs, and exceptions raised during either request are caught and
 * dropped.
 */
using System;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Core.Extensions;
using Evvilio.Helper;
using System.Threading.Tasks;
using Evvilio.Services;
using Evvilio.Providers;
using Evvilio.Views;
using Evvilio.Controls;
using System.Text.RegularExpressions;
using Mopups.Services;

namespace Evvilio.ViewModels
{
    public class ForgotPasswordViewModel : MasterViewModel
    {
        private string email = String.Empty;
        public string token = string.Empty;
        public string password = string.Empty;
        public string repeatPassword = string.Empty;
        /// <summary>
        /// Starts true so an untouched form is not treated as invalid.
        /// </summary>
        private bool validatedForm = true;
        /// <summary>
        /// Set to true only after the start request succeeds.
        /// </summary>
        private bool sent = false;
        public ContentPage Context;

		public string Email
		{
			get => email;
			set => SetProperty(ref email, value);
		}

		public string Token
		{
			get => token;
			set
			{
				SetProperty(ref token, value);
				// Token, Password and RepeatPassword each recompute the flag, but Email does not.
				ValidatedForm = ValidateFormData();
			}
		}

		public string Password
		{
			get => password;
			set
			{
				SetProperty(ref password, value);
				ValidatedForm = ValidateFormData();
			}
		}

		public string RepeatPassword
		{
			get => repeatPassword;
			set
			{
				SetProperty(ref repeatPassword, value);
				ValidatedForm = ValidateFormData();
			}
		}

		public bool ValidatedForm
		{
			get => validatedForm;
			set => SetProperty(ref validatedForm, value);
		}

		public bool Sent
		{
			get => sent;
			set => SetProperty(ref sent, value);
		}

		private ButtonWithActivityIndicator ProcessButton;

		/// <summary>
		/// Two blank passwords count as valid, which is the state before the user types. Otherwise
		/// the token and both passwords are required and must match exactly. For example, "abc"
		/// against "" returns false, and "abc" against "ABC" also returns false.
		/// </summary>
		private bool ValidateFormData()
		{
			if (string.IsNullOrWhiteSpace(Password) && string.IsNullOrWhiteSpace(RepeatPassword))
				return true;
			if (string.IsNullOrWhiteSpace(Token) || string.IsNullOrWhiteSpace(Password) || string.IsNullOrWhiteSpace(RepeatPassword))
				return false;

			if (Password != RepeatPassword)
				return false;

			return true;
		}


		public Command LoadItemsCommand { get; set; }
		public Command ForgotCommand { get; set; }
		public Command CancelCommand { get; set; }
		public Command ForgotValidateCommand { get; set; }

		public ForgotPasswordViewModel(ContentPage v)
        {
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            ForgotCommand = new Command(async () => await OnForgotCommand());
            CancelCommand = new Command(async () => await _CancelCommand());
            ForgotValidateCommand = new Command(async () => await OnForgotValidateCommand());
            Context = v;
            // Looked up once here, so the page must already contain a control with this name.
            ProcessButton = Context.FindByName<ButtonWithActivityIndicator>("ProcessButton");
            Context.Appearing += Context_Appearing;
        }

        private void Context_Appearing(object sender, EventArgs e)
        {
        }
        protected async override Task ExecuteLoadItemsCommand()
        {
        }

        private async Task OnForgotCommand()
		{
			try
			{
				Regex EmailRegex = new Regex(@"^.+@.+\..+", RegexOptions.IgnoreCase); //email format

				if (!EmailRegex.Match(Email).Success)
				{
					await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Error"), ResourceManagerHelper.GetTranslation("RegisterPage_19"), false));
					return;
				}
				
				var sc = new ServiceConnect<Boolean>();
				var POST = "Email:'" + EscapeJsonValue(Email) + "'";
				var response = await sc.PostDataAsync("/api/Profile/ForgotPasswordStart", "{" + POST + "}");
				if (response)
				{
					// hide step1
					StackLayout step2 = this.Context.FindByName<StackLayout>("Step2");
					// Makes the second step 80 units shorter than the main page before scrolling
					// to it.
					step2.HeightRequest = Application.Current.MainPage.Height - System.Convert.ToDouble(80);
					Sent = true;
					// Yields once so the new height and Sent change can apply before the scroll.
					await Task.Delay(1);
					await this.Context.FindByName<ScrollView>("ScrollViewer").ScrollToAsync((double)0, Application.Current.MainPage.Height, true);
					StackLayout step1 = this.Context.FindByName<StackLayout>("Step1");
					// The first step is hidden only after the scroll finishes.
					step1.IsVisible = false;
				}
			}
			catch (System.Exception ex)
			{
				//	ignore	
			}
		}

		private static string EscapeJsonValue(string value)
		{
			return value.Replace("\\", "\\\\").Replace("'", "\\u0027");
		}

		private async Task _CancelCommand()
		{
			await Shell.Current.Navigation.PopAsync();
		}

		private async Task OnForgotValidateCommand()
		{
			// Uses IsNullOrEmpty, so whitespace-only input passes this check and is then caught by
			// validatedForm.
			if (String.IsNullOrEmpty(password) || string.IsNullOrEmpty(repeatPassword))
			{
				await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Error"), ResourceManagerHelper.GetTranslation("RegisterPage_17"), false));
				return;
			}

			if (!validatedForm)
			{
				await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Error"), ResourceManagerHelper.GetTranslation("ForgotPassword_0"), false));
				return;
			}

			// Enforces the password rule from ValidatorProvider after the match check.
			if (!ValidatorProvider.PasswordValidator(password))
			{
				await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RegisterPage_17"), false));
				return;
			}

			try
			{
				// Shows the button as busy during the request, and the finally block clears it
				// whether the request succeeds, fails or throws.
				ProcessButton.IsBusy = true;
				var sc = new ServiceConnect<Boolean>();
				// Upper-cases the token, so "ab12" is sent as "AB12" and the user may type it in
				// either case.
				var POST = "'email':'" + EscapeJsonValue(Email) + "','token':'" + EscapeJsonValue(Token.ToUpper()) + "','newPassword':'" + EscapeJsonValue(Password) + "'";
				var response = await sc.PostDataAsync("/api/Profile/Recovery", "{" + POST + "}");
				if (response)
				{
					await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("SettingsPage_12"), ResourceManagerHelper.GetTranslation("ForgotPassword_1"), false));
					
					// Leaves the page once the success dialog has been pushed.
					await Context.Navigation.PopAsync(true);
				}
				else
				{
					await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Error"), ResourceManagerHelper.GetTranslation("ForgotPassword_2"), false));
				}
			}
			catch (Exception ex)
			{
				//ignore;
			}
			finally
            {
				ProcessButton.IsBusy = false;
			}
		}
	}

}
