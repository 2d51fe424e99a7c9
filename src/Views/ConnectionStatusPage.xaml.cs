/*
 * Creates the page's view model with the page itself, adds its first status line, then binds it.
 */
using Evvilio.ViewModels;


namespace Evvilio.Views;

public partial class ConnectionStatusPage : ContentPage
{
    ConnectionStatusViewModel viewModel;
    public ConnectionStatusPage()
    {
        InitializeComponent();
        viewModel = new ConnectionStatusViewModel(this);
        viewModel.LoadItemsCommand.Execute(null);
        this.BindingContext = viewModel;
    }
}
