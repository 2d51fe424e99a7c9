using Microsoft.Maui.Controls.Xaml;
using Evvilio.ViewModels;

namespace Evvilio.Views.Online;

/// <summary>
/// Sign-in form: user name and password, with the ways to a forgotten password and to sign-up.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoginPage : ContentPage
{
    private LoginViewModel viewModel;

    public LoginPage()
    {
        InitializeComponent();
        viewModel = new LoginViewModel(this);
        // The load command creates the empty form that the entries bind to.
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
