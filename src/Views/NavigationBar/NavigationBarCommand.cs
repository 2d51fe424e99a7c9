using System.Windows.Input;

namespace Evvilio.Views.NavigationBar;

/// <summary>
/// A button on the right side of the header bar: icon, text and the command it runs.
/// </summary>
public class NavigationBarCommand
{
    public string Icon { get; set; }
    public string Text { get; set; }
    public ICommand Command { get; set; }
}
