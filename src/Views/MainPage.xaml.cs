/*
 * Binds the main page to a MainPageViewModel built with this page.
 */
using Evvilio.ViewModels;

namespace Evvilio.Views;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
        BindingContext = new MainPageViewModel(this);
    }
}
