using Microsoft.Maui.Controls.Xaml;
using Evvilio.ViewModels.Online;

namespace Evvilio.Views.Online;

/// <summary>
/// Sign-up form; Next checks it and sends it, then the mailed code is asked for on RegisterTokenPage.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class RegisterPage : ContentPage
{
    private RegisterViewModel viewModel;

    public RegisterPage()
    {
        InitializeComponent();
        viewModel = new RegisterViewModel(this);
        // The load command sets the birthday picker's limits.
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
