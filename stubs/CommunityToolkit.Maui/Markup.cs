// Stands in for CommunityToolkit.Maui.Markup: the fluent extension methods that set a view's layout properties and return the view.
namespace CommunityToolkit.Maui.Markup;

public static class ViewExtensions
{
    public static TView Margin<TView>(this TView view, double uniformSize) where TView : View
    {
        view.Margin = new Thickness(uniformSize);
        return view;
    }

    /// <summary>
    /// Only Compatibility layouts are accepted here; the toolkit's Markup Padding accepts any
    /// IPaddingElement, such as a Grid or a Border.
    /// </summary>
    public static TLayout Padding<TLayout>(this TLayout layout, double uniformSize) where TLayout : Microsoft.Maui.Controls.Compatibility.Layout
    {
        layout.Padding = new Thickness(uniformSize);
        return layout;
    }

    public static TView Height<TView>(this TView view, double height) where TView : VisualElement
    {
        view.HeightRequest = height;
        return view;
    }

    public static TView Width<TView>(this TView view, double width) where TView : VisualElement
    {
        view.WidthRequest = width;
        return view;
    }

    public static TView CenterHorizontal<TView>(this TView view) where TView : View
    {
        view.HorizontalOptions = LayoutOptions.Center;
        return view;
    }

    public static TView CenterVertical<TView>(this TView view) where TView : View
    {
        view.VerticalOptions = LayoutOptions.Center;
        return view;
    }
}
