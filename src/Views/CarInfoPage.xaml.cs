using Evvilio.Models;
using Evvilio.ViewModels;
using Mopups.Pages;

namespace Evvilio.Views;

/// <summary>A catalogue car's popup: open its shop page, or close.</summary>
public partial class CarInfoPage : PopupPage
{
    public CarInfoViewModel viewModel;

    public CarInfoPage(string GUID, CarsInfo carInfo)
    {
        InitializeComponent();
        viewModel = new CarInfoViewModel(this, GUID, carInfo);
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
