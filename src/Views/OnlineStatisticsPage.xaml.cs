/*
 * Builds the statistics page, creates its view model with a reference back to the page, starts
 * loading items, then binds the view model.
 */
using Evvilio.ViewModels;

namespace Evvilio.Views
{
    public partial class OnlineStatisticsPage : ContentPage
    {
        OnlineStatisticsViewModel viewModel;

        public OnlineStatisticsPage()
        {
            InitializeComponent();

            this.viewModel = new OnlineStatisticsViewModel(this);
            // Loading is started before the view model becomes the binding context.
            this.viewModel.LoadItemsCommand.Execute(null);

            this.BindingContext = this.viewModel;
        }
    }
}
