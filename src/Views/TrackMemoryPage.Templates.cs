/*
 * Builds, in code, the list cell for this popup page: a vertical stack of three horizontal rows
 * and a trailing label. Each row pairs a translated caption with labels bound to properties of the
 * item shown in the cell. Rows two and three and the final label all take their visibility from
 * the item's Libre property, so that one flag decides which of them appear. Colours are attached
 * as dynamic resources, while styles and fonts are read once from the page's Resources.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Mopups.Pages;
using Evvilio;
using Evvilio.Helper;

namespace Evvilio.Views;

public partial class TrackMemoryPage : PopupPage
{
    /// <summary>
    /// Gives back a new ViewCell on every call. Each call builds a separate layout tree through
    /// _TrackViewCell, so no controls are shared between cells.
    /// </summary>
    private object LoadDataTemplate()
    {
        return new ViewCell { View = _TrackViewCell() };
    }

    /// <summary>
    /// Every Resources[...] lookup reads the page's resource dictionary at build time. The style,
    /// font and converter keys must therefore already exist when a cell is created. Unlike the
    /// colours, these values are copied once and stay fixed.
    /// </summary>
    private StackLayout _TrackViewCell()
    {
        // Outer container. Its children are added in the order firstRow, secondRow, thirdRow,
        // freeLabel, which is the order they appear on screen.
        var mainLayout = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            BackgroundColor = Colors.White,
            Padding = new Thickness(10, 4)
        };

        // First row
        var firstRow = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            BackgroundColor = Colors.White,
            Padding = new Thickness(10, 4)
        };

        // Static caption text comes from ResourceManagerHelper using a key. It is fetched once per
        // cell, so changing the language later does not update cells that already exist.
        var idLabel = new Label
        {
            Text = ResourceManagerHelper.GetTranslation("MemoryPage_01"),
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Style = (Style)Resources["BigTitleStyle"],
            FontFamily = (string)Resources["BoldFont"]
        };
        // SetDynamicResource keeps the colour linked to the resource key, so replacing RedTORRENEX
        // at runtime recolours existing cells; a plain assignment would capture it once.
        idLabel.SetDynamicResource(Label.TextColorProperty, "RedTORRENEX");
        firstRow.Children.Add(idLabel);

        // This label uses BigBigTitleStyle, which sets the bound ID apart from the captions that
        // use BigTitleStyle.
        var idBindingLabel = new Label
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Style = (Style)Resources["BigBigTitleStyle"],
            FontFamily = (string)Resources["BoldFont"]
        };
        idBindingLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");
        // No Source is set on this binding, so the path "ID" is resolved against the
        // BindingContext the cell inherits from its item.
        idBindingLabel.SetBinding(Label.TextProperty, new Binding("ID"));
        firstRow.Children.Add(idBindingLabel);

        // Second row
        var secondRow = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            BackgroundColor = Colors.White,
            Padding = new Thickness(10, 4)
        };

        // IsVisible comes from Libre passed through the boolInverse converter, while freeLabel
        // below binds Libre without a converter. That gives the two groups opposite visibility
        // logic driven by the same flag.
        secondRow.SetBinding(VisualElement.IsVisibleProperty, new Binding { Path = "Libre", Converter = (IValueConverter)Resources["boolInverse"] });

        var nameLabel = new Label
        {
            Text = ResourceManagerHelper.GetTranslation("MemoryPage_02"),
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Style = (Style)Resources["BigTitleStyle"],
            FontFamily = (string)Resources["BoldFont"]
        };
        nameLabel.SetDynamicResource(Label.TextColorProperty, "RedTORRENEX");
        secondRow.Children.Add(nameLabel);

        var nameBindingLabel = new Label
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Style = (Style)Resources["BigTitleStyle"],
            FontFamily = (string)Resources["BoldFont"]
        };
        nameBindingLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");
        nameBindingLabel.SetBinding(Label.TextProperty, new Binding("Nombre"));
        secondRow.Children.Add(nameBindingLabel);

        // A secondary value shown after the name in this row, with MainTitleStyle and LightFont so
        // it reads as less prominent than the bold Nombre.
        var carIdBindingLabel = new Label
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Style = (Style)Resources["MainTitleStyle"],
            FontFamily = (string)Resources["LightFont"]
        };
        carIdBindingLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");
        carIdBindingLabel.SetBinding(Label.TextProperty, new Binding("CarID"));
        secondRow.Children.Add(carIdBindingLabel);

        // Third row
        var thirdRow = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            BackgroundColor = Colors.White,
            Padding = new Thickness(10, 4)
        };

        // Uses the same Libre plus boolInverse binding as secondRow, so both rows are always shown
        // or hidden together.
        thirdRow.SetBinding(VisualElement.IsVisibleProperty, new Binding { Path = "Libre", Converter = (IValueConverter)Resources["boolInverse"] });

        var controllerLabel = new Label
        {
            Text = ResourceManagerHelper.GetTranslation("MemoryPage_03"),
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Style = (Style)Resources["BigTitleStyle"],
            FontFamily = (string)Resources["BoldFont"]
        };
        controllerLabel.SetDynamicResource(Label.TextColorProperty, "RedTORRENEX");
        thirdRow.Children.Add(controllerLabel);

        var controllerNumBindingLabel = new Label
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Style = (Style)Resources["BigTitleStyle"],
            FontFamily = (string)Resources["BoldFont"]
        };
        controllerNumBindingLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");
        // MandoNum and ControllerID share one row. The number is bold and the identifier uses the
        // lighter style after it.
        controllerNumBindingLabel.SetBinding(Label.TextProperty, new Binding("MandoNum"));
        thirdRow.Children.Add(controllerNumBindingLabel);

        var controllerIdBindingLabel = new Label
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Style = (Style)Resources["MainTitleStyle"],
            FontFamily = (string)Resources["LightFont"]
        };
        controllerIdBindingLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");
        controllerIdBindingLabel.SetBinding(Label.TextProperty, new Binding("ControllerID"));
        thirdRow.Children.Add(controllerIdBindingLabel);

        // Free entry label
        var freeLabel = new Label
        {
            Text = ResourceManagerHelper.GetTranslation("MemoryPage_04"),
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Style = (Style)Resources["BigTitleStyle"],
            FontFamily = (string)Resources["BoldFont"]
        };
        freeLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");
        // Binds to Libre directly, unlike rows two and three. If Libre is true, this label's
        // visibility follows that value while the rows receive whatever boolInverse returns for
        // it.
        freeLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Libre"));

        // Assemble
        mainLayout.Children.Add(firstRow);
        mainLayout.Children.Add(secondRow);
        mainLayout.Children.Add(thirdRow);
        // freeLabel is added straight to mainLayout and not inside a row, so it sits at full width
        // under the third row.
        mainLayout.Children.Add(freeLabel);

        // The caller wraps this stack as the View of a ViewCell. Layout and bindings are complete
        // at this point and resolve once a BindingContext is set.
        return mainLayout;
    }
}
