// Stands in for Plugin.Maui.Audio: src/ imports the namespace and uses nothing from it (its sounds go through the app's AudioService).
namespace Plugin.Maui.Audio;

internal static class NamespaceMarker
{
}
