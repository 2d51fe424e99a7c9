using Evvilio.Models.Database;
using Evvilio.ViewModels;

namespace Evvilio.Views;

/// <summary>A stored car, read only: its photo, name and brand.</summary>
public partial class CarViewPage : ContentPage
{
    private CarViewViewModel viewModel;

    public CarViewPage(CarDB car)
    {
        InitializeComponent();
        viewModel = new CarViewViewModel(this, car);
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
