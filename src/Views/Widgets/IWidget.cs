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
