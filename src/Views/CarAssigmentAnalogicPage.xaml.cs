/*
 * Page that creates its view model with a reference to the page itself, executes the view model's
 * item-loading command, and only then sets the view model as its binding context.
 */
using CommunityToolkit.Maui.Alerts;
using Microsoft.Maui.Controls;
using Evvilio.Models;
using Evvilio.ViewModels;
using Microsoft.Maui.Graphics;

namespace Evvilio.Views {
    public partial class CarAssigmentAnalogicPage : ContentPage {
        private CarAssigmentAnalogicViewModel viewModel;

        public CarAssigmentAnalogicPage() {
            InitializeComponent();
            viewModel = new CarAssigmentAnalogicViewModel(this);
            viewModel.LoadItemsCommand.Execute(null);
            BindingContext = viewModel;
        }
    }
}
