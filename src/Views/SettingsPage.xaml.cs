/*
 * Settings screen, bound to a SettingsViewModel that is given the page itself.
 */
using Evvilio.ViewModels;

namespace Evvilio.Views;

public partial class SettingsPage : ContentPage
{
    public SettingsPage()
    {
        InitializeComponent();
        BindingContext = new SettingsViewModel(this);
    }
}
