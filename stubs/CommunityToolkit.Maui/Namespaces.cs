// Stands in for CommunityToolkit.Maui: the toolkit's XAML namespace, and the namespaces that src/ imports without using a type from them.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]

namespace CommunityToolkit.Maui
{
    internal static class NamespaceMarker { }
}

namespace CommunityToolkit.Maui.Core.Extensions
{
    internal static class NamespaceMarker { }
}

namespace CommunityToolkit.Maui.Media
{
    internal static class NamespaceMarker { }
}
