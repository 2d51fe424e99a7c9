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
/// A race widget bound to its view model T, which is built with the widget (new T(widget)).
/// </summary>
public class WidgetBase<T> : ContentView, IWidget where T : WidgetBaseViewModel<Race>
{
    private T viewModel;

    public WidgetBase()
    {
        viewModel = (T)Activator.CreateInstance(typeof(T), this);
        BindingContext = viewModel;
    }

    public void Initialize(Race raceData, string ID) => viewModel.Initialize(raceData, ID);

    public void OpenEdit() => viewModel.Edit();

    public void CloseEdit() => viewModel.IsEditing = false;

    public void Update() => viewModel.Update();

    public void Clear() => viewModel.Clear();
}
