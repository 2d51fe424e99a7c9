/*
 * Builds a page for one profile: creates a view model from the page and profile, runs its load
 * command, then binds to it.
 */
using Evvilio.Models;
using Evvilio.ViewModels.OnLine;

namespace Evvilio.Views.Online;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class RegisterTokenPage : ContentPage
{
    /// <summary>
    /// Public field, so code holding the page can reach this view model.
    /// </summary>
    public RegisterTokenViewModel viewModel;
    public RegisterTokenPage(Profile user)
    {
        InitializeComponent();
        viewModel = new RegisterTokenViewModel(this, user);
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
