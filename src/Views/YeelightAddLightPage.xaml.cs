using Evvilio.ViewModels;

namespace Evvilio.Views;

/// <summary>Finds the bulbs on the network and adds the one tapped to the event, with its effect.</summary>
public partial class YeelightAddLightPage : ContentPage
{
    public YeelightAddLightPage(string eventName)
    {
        InitializeComponent();
        BindingContext = new YeeLightAddLightViewModel(this, eventName);
    }
}
