// Stands in for SkiaSharp.Views.Maui (.Core and .Controls): src/ imports the namespaces and uses nothing from them.
namespace SkiaSharp.Views.Maui
{
    internal static class NamespaceMarker
    {
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    internal static class NamespaceMarker
    {
    }
}
