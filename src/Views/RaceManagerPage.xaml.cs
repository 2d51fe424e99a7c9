using Evvilio.Models;
using Evvilio.ViewModels;

namespace Evvilio.Views;

/// <summary>
/// The race screen, the app's first page. It starts in free mode, as the shell's own settings do;
/// another mode comes with "CHANGE_GAMEMODE".
/// </summary>
public partial class RaceManagerPage : ContentPage
{
    private RaceManagerViewModel viewModel;

    public RaceManagerPage()
    {
        InitializeComponent();
        viewModel = new RaceManagerViewModel(this, new RaceConfig()
        {
            RaceMode = Race.RaceMode.Free,
            Minutes = 10,
            isSpecial = false,
            Gasoil = true,
            Spoiler = true,
            Tyres = true
        });
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        viewModel.LoadItemsCommand.Execute(null);
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        viewModel.SizeChanged(width, height);
    }
}
