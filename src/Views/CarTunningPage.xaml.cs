using Evvilio.ViewModels;

namespace Evvilio.Views;

public partial class CarTunningPage : ContentPage
{
    CarTunningViewModel viewModel;

    public CarTunningPage()
    {
        InitializeComponent();
        // The view model loads its lists each time the page appears.
        viewModel = new CarTunningViewModel(this);
        BindingContext = viewModel;
    }
}
