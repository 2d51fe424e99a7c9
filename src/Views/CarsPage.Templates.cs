/*
 * Builds in code the two item views of the cars page: a list row wrapped in a ViewCell and a
 * square grid tile, each bound to one car item. Item fields such as Nombre, Brand, ImageSource,
 * Linked and ID bind against the item that becomes the view's binding context. Every command
 * binding instead uses the page itself as source and walks through its BindingContext, so buttons
 * reach view-model commands and pass the car's ID as parameter. Styles, fonts and the boolInverse
 * converter are read once through a page-then-application resource lookup, while colors use
 * dynamic resources that follow later changes to the same keys.
 */
using Evvilio.ViewModels;
using Evvilio.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Evvilio.Helper;

namespace Evvilio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CarsPage : ContentPage
{
    /// <summary>
    /// Returns a new row on each call, so every list item gets its own control tree. The row is a
    /// frame around a horizontal stack. The left side holds the picture, name and brand, and the
    /// linked-controller block; the right side holds the link area and the view, edit and delete
    /// icons.
    /// </summary>
    private ViewCell CreateCarCell()
    {
        // Car picture
        var carImage = new Image
        {
            WidthRequest = 50,
            HeightRequest = 50,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center
        };
        // OneWay, so the image only reads the item's ImageSource and never writes back to it.
        carImage.SetBinding(Image.SourceProperty, new Binding("ImageSource", BindingMode.OneWay));

        // Name and brand
        var nameLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.EndAndExpand
        };
        nameLabel.SetBinding(Label.TextProperty, new Binding("Nombre"));
        // Style and font family are resolved once, when the cell is built. A key missing from both
        // the page and the application sets the property to null. Text color uses a dynamic
        // resource instead, so it follows any later replacement of the Dark_Gray entry.
        SetStaticResource(nameLabel, VisualElement.StyleProperty, "BigTitleStyle");
        SetStaticResource(nameLabel, Label.FontFamilyProperty, "SemiBoldFont");
        nameLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");

        // Sits under the name; the light gray background and 2-unit padding give the brand a
        // tag-like look.
        var brandLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.StartAndExpand,
            Padding = new Thickness(2)
        };
        brandLabel.SetBinding(Label.TextProperty, new Binding("Brand"));
        SetStaticResource(brandLabel, VisualElement.StyleProperty, "NormalTitleStyle");
        SetStaticResource(brandLabel, Label.FontFamilyProperty, "SemiBoldFont");
        brandLabel.SetDynamicResource(VisualElement.BackgroundColorProperty, "Light_Gray");
        brandLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");

        // The fixed 200 width request gives every row the same name column, whatever the length of
        // the name or brand.
        var nameStack = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            WidthRequest = 200
        };
        nameStack.Children.Add(nameLabel);
        nameStack.Children.Add(brandLabel);

        // Linked controller
        var controllerColorLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        // Shows the item's controllerColor value as large italic text above the translated
        // controller caption.
        controllerColorLabel.SetBinding(Label.TextProperty, new Binding("controllerColor"));
        SetStaticResource(controllerColorLabel, VisualElement.StyleProperty, "UltraTitleStyle");
        SetStaticResource(controllerColorLabel, Label.FontFamilyProperty, "SemiBoldItalicFont");
        controllerColorLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");

        var controllerTitleLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        // The caption comes from Translate and is set once with SetValue, not bound, so it does
        // not change per item.
        controllerTitleLabel.SetValue(Label.TextProperty, Translate("MandosPage_0"));
        SetStaticResource(controllerTitleLabel, VisualElement.StyleProperty, "MainTitleStyle");
        SetStaticResource(controllerTitleLabel, Label.FontFamilyProperty, "LightFont");
        controllerTitleLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");

        var controllerInnerStack = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand
        };
        controllerInnerStack.Children.Add(controllerColorLabel);
        controllerInnerStack.Children.Add(controllerTitleLabel);

        var controllerStack = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.White,
            Spacing = 0
        };
        // The controller block shows only for linked cars. The same Linked flag drives linkedStack
        // further down, and its inverse drives linkButton.
        controllerStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("Linked"));
        controllerStack.Children.Add(controllerInnerStack);

        var infoStack = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            Spacing = 8
        };
        infoStack.Children.Add(carImage);
        infoStack.Children.Add(nameStack);
        infoStack.Children.Add(controllerStack);

        // Link button
        var boolInverse = (IValueConverter)GetStaticResource("boolInverse");

        // With boolInverse the link button shows only while Linked is false, so exactly one of
        // this button and linkedStack is visible. If the key were absent, the cast of null would
        // give a null converter, and Linked would reach IsVisible unchanged.
        var linkButton = new Button
        {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            CornerRadius = 0,
            Padding = new Thickness(4, 0),
            HeightRequest = 32
        };
        linkButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "BlueTORRENEX");
        linkButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("Linked", converter: boolInverse));
        SetStaticResource(linkButton, VisualElement.StyleProperty, "bt_BigTitleStyle");
        linkButton.SetValue(Button.TextProperty, Translate("CarsPage_Link"));
        linkButton.SetDynamicResource(Button.TextColorProperty, "White");
        // source: this makes the path resolve against the page, not the car item, so
        // BindingContext.LinkCommand is the page view model's command. The parameter binding below
        // has no source, so it takes ID from the item.
        linkButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.LinkCommand", source: this));
        linkButton.SetBinding(Button.CommandParameterProperty, new Binding("ID"));

        // Unlink button
        var unlinkButton = new Button
        {
            Padding = new Thickness(4, 0),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            HeightRequest = 32,
            CornerRadius = 0
        };
        unlinkButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "RedTORRENEX");
        unlinkButton.SetDynamicResource(Button.TextColorProperty, "White");
        unlinkButton.SetValue(Button.TextProperty, Translate("CarsPage_UnLink"));
        // The unlink button has no IsVisible binding of its own; it is hidden together with its
        // parent linkedStack.
        unlinkButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.UnLinkCommand", source: this));
        unlinkButton.SetBinding(Button.CommandParameterProperty, new Binding("ID"));

        // Obsoleted link warning
        var obsoletedLabel = new Label
        {
            HorizontalOptions = LayoutOptions.End,
            Padding = new Thickness(0, 0, 4, 0),
            VerticalOptions = LayoutOptions.Fill
        };
        // The warning text is translated once and stays fixed; only the stack's visibility depends
        // on the item.
        obsoletedLabel.SetValue(Label.TextProperty, Translate("CarsPage_Obsoleted"));
        SetStaticResource(obsoletedLabel, VisualElement.StyleProperty, "MainTitleStyle");
        SetStaticResource(obsoletedLabel, Label.FontFamilyProperty, "SemiBoldFont");
        obsoletedLabel.SetDynamicResource(Label.TextColorProperty, "RedTORRENEX");

        var obsoletedInfoImage = new Image
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Source = ImageSource.FromFile("info.png"),
            WidthRequest = 16,
            HeightRequest = 16,
            Aspect = Aspect.AspectFit
        };
        var obsoletedTap = new TapGestureRecognizer();
        // The info tap passes no command parameter, unlike the link, unlink and per-car action
        // buttons.
        obsoletedTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.InfoObsoletedCommand", source: this));
        obsoletedInfoImage.GestureRecognizers.Add(obsoletedTap);

        var obsoletedStack = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Fill,
            Padding = new Thickness(0, 8, 4, 0)
        };
        // Shown when the item's ObsoletedLink is true. Because it sits inside linkedStack, it can
        // appear only for linked cars.
        obsoletedStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("ObsoletedLink"));
        obsoletedStack.Children.Add(obsoletedLabel);
        obsoletedStack.Children.Add(obsoletedInfoImage);

        // Not found in memory warning
        var memoryErrorLabel = new Label
        {
            HorizontalOptions = LayoutOptions.End,
            Padding = new Thickness(0, 0, 4, 0),
            VerticalOptions = LayoutOptions.Fill
        };
        memoryErrorLabel.SetValue(Label.TextProperty, Translate("CarsPage_MemoryError"));
        SetStaticResource(memoryErrorLabel, VisualElement.StyleProperty, "MainTitleStyle");
        SetStaticResource(memoryErrorLabel, Label.FontFamilyProperty, "SemiBoldFont");
        memoryErrorLabel.SetDynamicResource(Label.TextColorProperty, "RedTORRENEX");

        var memoryErrorInfoImage = new Image
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Source = ImageSource.FromFile("info.png"),
            WidthRequest = 16,
            HeightRequest = 16,
            Aspect = Aspect.AspectFit
        };
        var memoryErrorTap = new TapGestureRecognizer();
        memoryErrorTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.MemoryErrorCommand", source: this));
        memoryErrorInfoImage.GestureRecognizers.Add(memoryErrorTap);

        var memoryErrorStack = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Fill,
            Padding = new Thickness(0, 8, 4, 0)
        };
        // Shown when the item's NotFoundInMemory is true; like the obsoleted warning, it appears
        // only inside a linked car's stack.
        memoryErrorStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("NotFoundInMemory"));
        memoryErrorStack.Children.Add(memoryErrorLabel);
        memoryErrorStack.Children.Add(memoryErrorInfoImage);

        var linkedStack = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.White,
            Spacing = 0
        };
        linkedStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("Linked"));
        // Children stack top to bottom: the unlink button first, then the obsoleted warning, then
        // the memory warning.
        linkedStack.Children.Add(unlinkButton);
        linkedStack.Children.Add(obsoletedStack);
        linkedStack.Children.Add(memoryErrorStack);

        var linkStack = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        // The whole link area hides when the page view model's Analogic is true, through the
        // inverse converter. The view, edit and delete icons stay visible either way.
        linkStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.Analogic", converter: boolInverse, source: this));
        linkStack.Children.Add(linkButton);
        linkStack.Children.Add(linkedStack);

        // Car actions
        var viewButton = new ImageButton
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Source = ImageSource.FromFile("search.png"),
            WidthRequest = 32,
            HeightRequest = 32
        };
        viewButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.ViewCarCommand", source: this));
        viewButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("ID"));

        var editButton = new ImageButton
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Source = ImageSource.FromFile("edit.png"),
            WidthRequest = 32,
            HeightRequest = 32
        };
        editButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.EditCarCommand", source: this));
        editButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("ID"));

        var deleteButton = new ImageButton
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Source = ImageSource.FromFile("delete.png"),
            WidthRequest = 32,
            HeightRequest = 32
        };
        deleteButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.DeleteCommand", source: this));
        deleteButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("ID"));

        var actionsStack = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.EndAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            BackgroundColor = Colors.White,
            Spacing = 4
        };
        // The link area comes first, so it sits left of the three icons; EndAndExpand pushes the
        // group to the right edge of the row.
        actionsStack.Children.Add(linkStack);
        actionsStack.Children.Add(viewButton);
        actionsStack.Children.Add(editButton);
        actionsStack.Children.Add(deleteButton);

        var rowStack = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            Padding = new Thickness(0)
        };
        // White is a dynamic resource here, while some inner stacks use the fixed Colors.White,
        // which does not follow the resource.
        rowStack.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");
        rowStack.Children.Add(infoStack);
        rowStack.Children.Add(actionsStack);

        // A rounded border with a 4-unit bottom margin separates consecutive rows; the border
        // color is dynamic.
        var frame = new Frame
        {
            CornerRadius = 10,
            HasShadow = false,
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Content = rowStack
        };
        frame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "Dark_Gray");

        // ViewCell is the cell type that hosts an arbitrary view in a cell-based list.
        return new ViewCell { View = frame };
    }

    /// <summary>
    /// Wraps CreateCarCell with an object return type; each call yields a fresh ViewCell.
    /// </summary>
    private object LoadListItemTemplate() => CreateCarCell();

    /// <summary>
    /// The grid tile, as CarsPage.xaml draws it: the photo with the name on a dark band, the
    /// link, unlink and delete buttons over it; a tap on the tile edits the car.
    /// </summary>
    private object LoadGridItemTemplate()
    {
        // Uses the same converter lookup as the list row, repeated for each tile built.
        var boolInverse = (IValueConverter)GetStaticResource("boolInverse");
        // A 150x150 tile with no padding and a 4-unit margin. Its background reads the dynamic
        // resource keyed controllerColor, which is looked up in resources and not on the item
        // property of the same name.
        var frame = new Microsoft.Maui.Controls.Frame { CornerRadius = 4, Padding = 0, Margin = 4, WidthRequest = 150, HeightRequest = 150, HasShadow = false };
        frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "controllerColor");
        frame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "Light_Gray");
        // A tap on the tile runs EditCarCommand with the item's ID.
        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EditCarCommand", source: this));
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("ID"));
        frame.GestureRecognizers.Add(tap);

        // No rows or columns are defined and no child sets Grid.Row or Grid.Column, so all four
        // children share the single cell and overlap. They are drawn in the order added.
        var grid = new Grid { Padding = 4, ColumnSpacing = 0 };
        // AspectFill scales the photo to cover the 100x100 request, cropping whatever overflows.
        var image = new Image { BackgroundColor = Colors.Transparent, WidthRequest = 100, HeightRequest = 100, Aspect = Aspect.AspectFill };
        image.SetBinding(Image.SourceProperty, new Binding("ImageSource", BindingMode.OneWay));
        // Opacity 0.4 lets the photo show through the 50-high band, and End places the band at the
        // bottom of the cell.
        var band = new StackLayout { Opacity = 0.4, VerticalOptions = LayoutOptions.End, HeightRequest = 50 };
        band.SetDynamicResource(VisualElement.BackgroundColorProperty, "Dark_Gray");
        var name = new Label { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.End, Padding = new Thickness(4, 0) };
        SetStaticResource(name, VisualElement.StyleProperty, "BigTitleStyle");
        SetStaticResource(name, Label.FontFamilyProperty, "ExtraBoldItalicFont");
        name.SetDynamicResource(Label.TextColorProperty, "White");
        name.SetBinding(Label.TextProperty, new Binding("Nombre"));

        var buttons = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, VerticalOptions = LayoutOptions.Center, HeightRequest = 50 };
        // Each tuple gives an icon file name, a page view-model command name and an optional
        // IsVisible binding. Link shows when Linked is false and unlink when it is true. Delete
        // gets null, so it is never bound and stays visible. For example, a linked car's tile
        // shows unlink and delete.
        foreach (var (icon, command, visible) in new[] { ("link", "LinkCommand", new Binding("Linked", converter: boolInverse)), ("unlink", "UnLinkCommand", new Binding("Linked")), ("delete", "DeleteCommand", null) })
        {
            // The icon string converts implicitly to a file ImageSource. FillAndExpand shares the
            // row width among the visible buttons.
            var button = new ImageButton { Source = icon, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
            // Concatenation gives paths such as BindingContext.UnLinkCommand, resolved on the page
            // as in the list row.
            button.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext." + command, source: this));
            button.SetBinding(ImageButton.CommandParameterProperty, new Binding("ID"));
            if (visible != null)
                button.SetBinding(VisualElement.IsVisibleProperty, visible);
            buttons.Children.Add(button);
        }
        // The add order sets the overlap: the image at the back, then the translucent band, the
        // name, and the buttons on top.
        grid.Children.Add(image);
        grid.Children.Add(band);
        grid.Children.Add(name);
        grid.Children.Add(buttons);
        frame.Content = grid;
        return frame;
    }

    private object GetStaticResource(string key)
    {
        // Page resources are checked first, so a page entry overrides an application entry with
        // the same key.
        if (Resources != null && Resources.TryGetValue(key, out var value))
            return value;
        // Falls back to application resources. The method returns null when neither has the key or
        // when there is no current application.
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    private void SetStaticResource(BindableObject target, BindableProperty property, string key)
    {
        // The value is read once and not tracked, unlike SetDynamicResource; a missing key passes
        // null to SetValue.
        target.SetValue(property, GetStaticResource(key));
    }

    private static object Translate(string key)
    {
        // Builds the extension with the key and calls ProvideValue through IMarkupExtension with
        // no service provider. Callers set the result once as a plain value.
        return ((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
    }
}
