/*
 * Page that gives itself and a GUID to its view model, then binds to it.
 */
using Mopups.Services;
using Evvilio.ViewModels;

namespace Evvilio.Views;

public partial class PhantomsPage : ContentPage {

    PhantomsViewModel viewModel;


    public PhantomsPage(string GUID) {
        InitializeComponent();
        viewModel = new PhantomsViewModel(this, GUID);
        // Starts loading items before BindingContext is assigned.
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }

}
