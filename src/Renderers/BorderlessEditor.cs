using Microsoft.Maui.Controls;

namespace Evvilio.Renderers
{
    /// <summary>
    /// Text box drawn without the platform's border or underline; the page's own frame outlines it.
    /// An Entry: the pages give it IsPassword.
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
