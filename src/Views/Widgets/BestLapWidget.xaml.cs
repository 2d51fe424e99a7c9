using Evvilio.Models;
using Evvilio.ViewModels;

namespace Evvilio.Views.Widgets;

public partial class BestLapWidget : ContentView, IWidget
{
    private BestLapWidgetViewModel viewModel;

    public BestLapWidget()
    {
        InitializeComponent();
        viewModel = new BestLapWidgetViewModel(this);
        BindingContext = viewModel;
    }

    public void Initialize(Race raceData, string ID) => viewModel.Initialize(raceData, ID);

    public void OpenEdit() => viewModel.Edit();

    public void CloseEdit() => viewModel.IsEditing = false;

    public void Update() => viewModel.Update();

    public void Clear() => viewModel.Clear();
}
