/*
 * Page code-behind that creates its view model with a reference to itself, runs the view model's
 * load-items command, then binds to it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Evvilio.ViewModels;

namespace Evvilio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TournamentPage : ContentPage
{
	TournamentViewModel viewModel;

    public TournamentPage()
	{
		InitializeComponent ();

        viewModel = new TournamentViewModel(this);
        viewModel.LoadItemsCommand.Execute(null);
	
        BindingContext = viewModel;
    }
}
