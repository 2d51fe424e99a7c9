using Evvilio.ViewModels;

namespace Evvilio.Views;

/// <summary>Light studio: the events that the lights can follow, each with its number of lights.</summary>
public partial class YeelightPage : ContentPage
{
    public YeelightPage()
    {
        InitializeComponent();
        BindingContext = new YeeLightViewModel(this);
    }
}
