/*
 * Shows the driver form for the given driver, running the view model's load command before the
 * view model becomes the binding context.
 */
using Evvilio.Models.Database;
using Evvilio.ViewModels;

namespace Evvilio.Views;

public partial class DriverCreatePage : ContentPage
{
    DriverCreateViewModel viewModel;

    public DriverCreatePage(DriverDB driver)
    {
        InitializeComponent();
        viewModel = new DriverCreateViewModel(this, driver);
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
