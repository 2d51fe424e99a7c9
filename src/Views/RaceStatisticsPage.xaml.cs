/*
 * Code-behind for a statistics page that creates its view model with a reference back to the page,
 * starts its item load, then binds the page to it.
 */
using Evvilio.ViewModels;
using Evvilio.Models;
using Evvilio.Services;
using Evvilio.Views.NavigationBar;
using Microsoft.Maui.Controls;
namespace Evvilio.Views;
using Microsoft.Maui.Controls.Xaml;
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class RaceStatisticsPage : ContentPage
{
    RaceStatisticsViewModel viewModel;
    public RaceStatisticsPage()
	{
		InitializeComponent();
        viewModel = new RaceStatisticsViewModel(this);
        // The load command is started before the binding context is assigned, with no parameter.
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
