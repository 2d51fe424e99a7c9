using Evvilio.Models;
using Evvilio.ViewModels;

namespace Evvilio.Views.Widgets;

/// <summary>
/// A widget placed by WidgetMaster on the race screen.
/// </summary>
public interface IWidget
{
    void OpenEdit();
    void CloseEdit();
    void Update();
    void Clear();
}

/// <summary>
/// A race widget bound to the view model that it builds for itself.
/// </summary>
public class WidgetBase : ContentView, IWidget
{
    private WidgetBaseViewModel<Race> viewModel;

    protected WidgetBase(Func<ContentView, WidgetBaseViewModel<Race>> createViewModel)
    {
        viewModel = createViewModel(this);
        BindingContext = viewModel;
    }

    public void Initialize(Race raceData, string ID) => viewModel.Initialize(raceData, ID);

    public void OpenEdit() => viewModel.Edit();

    public void CloseEdit() => viewModel.IsEditing = false;

    public void Update() => viewModel.Update();

    public void Clear() => viewModel.Clear();
}
