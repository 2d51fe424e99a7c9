/*
 * Builds a MAUI page that creates its view model with a reference to itself, starts item loading,
 * then binds to it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Evvilio.ViewModels;

namespace Evvilio.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DriversPage : ContentPage
	{
		private DriversViewModel viewModel;

		public DriversPage()
		{
			InitializeComponent();
			viewModel = new DriversViewModel(this);
			// Loading starts before the page is bound to the view model.
			viewModel.LoadItemsCommand.Execute(null);
			BindingContext = viewModel;
		}
	}
}
