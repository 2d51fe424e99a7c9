/*
 * Builds the page from XAML, creates its view model with the page itself, starts item loading,
 * then binds that view model to the page.
 */
using Evvilio.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Plugin.Maui.Audio;
using System.Runtime;
using Evvilio.Helper;

namespace Evvilio.Views;

public partial class MandosPage : ContentPage
{
    private MandosViewModel viewModel;
    
    public MandosPage()
    {
        this.InitializeComponent();

        this.viewModel = new MandosViewModel(this);
        this.viewModel.LoadItemsCommand.Execute(null);

        // Binding happens after the load command is started, so the page binds to the view model
        // as it stands by then.
        this.BindingContext = this.viewModel;
    }
}
