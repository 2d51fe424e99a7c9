/*
 * Compiled XAML page that builds a view model holding the page, runs its load command, then binds
 * to it.
 */
using Microsoft.Maui.Controls.Xaml;
using Evvilio.ViewModels;

namespace Evvilio.Views.Online
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePasswordPage : ContentPage
    {

        ChangePasswordViewModel viewModel;



        public ChangePasswordPage()
        {
            InitializeComponent();

            viewModel = new ChangePasswordViewModel(this);
            // The load command runs before BindingContext is set, so bindings attach only
            // afterwards.
            viewModel.LoadItemsCommand.Execute(null);
            BindingContext = viewModel;
        }

    }
}
