/*
 * Popup page that builds its view model from itself, a parent page and a car record, starts
 * loading items, then binds that view model.
 */
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;
using Mopups.Animations;
using Mopups.Enums;
using Mopups.Interfaces;
using Mopups.Pages;
using Mopups.Services;
using Newtonsoft.Json;
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.ViewModels;

namespace Evvilio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LinkControllerPage : PopupPage
{
    public LinkControllerViewModel viewModel;
    public LinkControllerPage(ContentPage parent,CarDB car)
	{

        InitializeComponent();

        viewModel = new LinkControllerViewModel(this, parent, car);
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;

    }

    protected override bool OnBackButtonPressed()
    {
        
        // Returning true marks the back press as handled, so the hardware back button does not
        // close the popup.
        return true;
    }
}
