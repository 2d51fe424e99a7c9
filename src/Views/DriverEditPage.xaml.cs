/*
 * Hosts the driver form for the given driver, which is null when the drivers list asks for a new
 * one, and loads the view model before binding it.
 */
using Evvilio.Models.Database;
using Evvilio.ViewModels;

namespace Evvilio.Views;

public partial class DriverEditPage : ContentPage
{
    DriverEditViewModel viewModel;

    public DriverEditPage(DriverDB driver)
    {
        InitializeComponent();
        viewModel = new DriverEditViewModel(this, driver);
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
