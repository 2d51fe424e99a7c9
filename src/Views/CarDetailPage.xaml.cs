/*
 * Page for one car that creates its view model, starts loading items, then binds to it.
 */
using Evvilio.ViewModels;
using Evvilio.Models.Database;

namespace Evvilio.Views;

public partial class CarDetailPage : ContentPage
{
    private CarDetailViewModel viewModel;

    public CarDetailPage(CarDB car)
    {
        InitializeComponent();
        viewModel = new CarDetailViewModel(this, car);
        // Loading starts before the view model becomes the binding context, and the command
        // receives no parameter.
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }

    void Ellipse_Focused(object sender, FocusEventArgs e)
    {
    }
}
