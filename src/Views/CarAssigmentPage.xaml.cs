/*
 * Builds the page's controls, creates its view model with a reference to the page, starts loading
 * items, then binds the page to it.
 */
using Evvilio.ViewModels;

namespace Evvilio.Views 
{
    public partial class CarAssigmentPage : ContentPage
    {
        CarAssigmentViewModel viewModel;

        public CarAssigmentPage()
        {
            this.InitializeComponent();
            viewModel = new CarAssigmentViewModel(this);
            viewModel.LoadItemsCommand.Execute(null);
            this.BindingContext = viewModel;

        }

    }
}
