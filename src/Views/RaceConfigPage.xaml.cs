using Evvilio.Models;
using Evvilio.ViewModels;

namespace Evvilio.Views;

/// <summary>
/// The settings of the chosen race mode; saving them sends "CHANGE_GAMEMODE".
/// </summary>
public partial class RaceConfigPage : ContentPage
{
    public RaceConfigPage(RaceConfig config)
    {
        InitializeComponent();
        BindingContext = new RaceConfigViewModel(this, config);
    }
}
