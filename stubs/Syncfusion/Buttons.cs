// Stands in for Syncfusion.Maui.Buttons: src/ imports the namespace and uses nothing from it.
namespace Syncfusion.Maui.Buttons;

internal static class NamespaceMarker
{
}
