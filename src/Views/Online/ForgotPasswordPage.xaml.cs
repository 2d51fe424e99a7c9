/*
 * Builds the view model with a reference to this page, starts its load command, then makes it the
 * page's binding context.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Evvilio.ViewModels;

namespace Evvilio.Views.Online
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ForgotPasswordPage : ContentPage
    {
        private ForgotPasswordViewModel viewModel;

        public ForgotPasswordPage()
        {
            InitializeComponent();
            viewModel = new ForgotPasswordViewModel(this);
            // Loading starts before the binding context is set, so the page's bindings attach only
            // after this command has begun.
            viewModel.LoadItemsCommand.Execute(null);
            BindingContext = viewModel;
        }
    }
}
