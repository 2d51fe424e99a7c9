using Microsoft.Maui.Controls;

namespace Evvilio.Renderers
{
    /// <summary>
    /// Entry drawn without the platform's border or underline; the page's own frame outlines it.
    /// </summary>
    public class BorderlessEditor : Entry
    {
    }

    /// <summary>
    /// Search bar drawn without the platform's border.
    /// </summary>
    public class BorderlessSearchBar : SearchBar
    {
    }
}
