/*
 * Builds in code the list cell used for each circuit on this page, with a frame holding a name
 * header and a row of action buttons. Text and visibility bind to the item in the cell's
 * BindingContext (Nombre, ID, GUID, Connected). Commands bind to the BindingContext of root, so
 * actions run on that object and receive the item's ID or GUID as parameter. Styles, fonts and
 * converters come from FindStaticResource, which checks the page's resources first and then the
 * application's. Button captions come from Translate.
 */
using Evvilio.Helper;
using Evvilio.ViewModels;
using Evvilio.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace Evvilio.Views;

public partial class CircuitsPage : ContentPage
{
    /// <summary>
    /// Each call returns a new, unbound cell. The tree is frame, then stackParent, then content,
    /// which holds header (name, edit, delete) and actions (disconnect, connect, version).
    /// </summary>
    private ViewCell CreateCircuitCell()
    {
        var cell = new ViewCell();

        var frame = new Frame
        {
            CornerRadius = 10f,
            HasShadow = false,
            Padding = new Thickness(4),
            Margin = new Thickness(8),
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        // A dynamic resource keeps the border colour in step with later changes to the
        // "Light_Gray" entry, unlike the values set once with SetValue below.
        frame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "Light_Gray");

        var stackParent = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            Padding = new Thickness(8, 0, 8, 0),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        stackParent.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");

        // Each cell gets its own scope, so every cell can register the same "stackParent" name
        // without clashing with the other cells.
        var scope = new NameScope();
        NameScope.SetNameScope(cell, scope);
        ((INameScope)scope).RegisterName("stackParent", stackParent);
        // The name is copied into StyleId only when none is set, so an existing StyleId is kept.
        if (stackParent.StyleId == null)
            stackParent.StyleId = "stackParent";

        var content = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            BackgroundColor = new Color(1f, 1f, 1f, 1f),
            Padding = new Thickness(10),
            Spacing = 8d
        };

        var header = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            BackgroundColor = new Color(1f, 1f, 1f, 1f),
            Spacing = 8d
        };

        var nameLabel = new Label
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        // This binding has no source, so it reads from the cell's BindingContext, which is the
        // list item, and not from the page.
        nameLabel.SetBinding(Label.TextProperty, new Binding("Nombre"));
        // Style and font are read once, when the cell is built. Replacing the resource later does
        // not change cells that already exist.
        nameLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("BigBigTitleStyle"));
        nameLabel.SetValue(Label.FontFamilyProperty, FindStaticResource("BoldFont"));
        nameLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");
        header.Children.Add(nameLabel);

        var editButton = new ImageButton
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Source = ImageSource.FromFile("edit"),
            WidthRequest = 32d,
            HeightRequest = 32d
        };
        // The command resolves through root's BindingContext because the item does not expose it.
        // The parameter on the next line still comes from the item, so the command learns which
        // circuit's ID was tapped.
        editButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.EditCircuitCommand", source: root));
        editButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("ID"));
        header.Children.Add(editButton);

        var deleteButton = new ImageButton
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Source = ImageSource.FromFile("delete"),
            WidthRequest = 32d,
            HeightRequest = 32d
        };
        deleteButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.DeleteCommand", source: root));
        deleteButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("ID"));
        header.Children.Add(deleteButton);

        content.Children.Add(header);

        var actions = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            BackgroundColor = new Color(1f, 1f, 1f, 1f),
            Spacing = 8d
        };

        var disconnectButton = new Button
        {
            BackgroundColor = Colors.Red,
            Padding = new Thickness(4, 0)
        };
        disconnectButton.SetValue(Button.TextProperty, Translate("CircuitsPage_Disconnect"));
        disconnectButton.SetValue(VisualElement.StyleProperty, FindStaticResource("bt_BigBigTitleStyle"));
        disconnectButton.SetValue(Button.FontFamilyProperty, FindStaticResource("BoldFont"));
        // This button shows when the item's Connected value is true.
        disconnectButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("Connected"));
        disconnectButton.HorizontalOptions = LayoutOptions.End;
        disconnectButton.VerticalOptions = LayoutOptions.Center;
        disconnectButton.SetDynamicResource(Button.TextColorProperty, "White");
        disconnectButton.CornerRadius = 0;
        // No CommandParameter is bound here, unlike connect, so DisconnectCommand receives null.
        disconnectButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.DisconnectCommand", source: root));
        actions.Children.Add(disconnectButton);

        var connectButton = new Button
        {
            BackgroundColor = Colors.Yellow,
            Padding = new Thickness(4, 0)
        };
        connectButton.SetValue(Button.TextProperty, Translate("CircuitsPage_Connect"));
        connectButton.SetValue(VisualElement.StyleProperty, FindStaticResource("bt_BigBigTitleStyle"));
        connectButton.SetValue(Button.FontFamilyProperty, FindStaticResource("BoldFont"));
        // Visibility here is Connected passed through the converter stored under "boolInverse".
        // The cast throws if that resource is not an IValueConverter.
        connectButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("Connected", converter: (IValueConverter)FindStaticResource("boolInverse")));
        connectButton.HorizontalOptions = LayoutOptions.End;
        connectButton.VerticalOptions = LayoutOptions.Center;
        connectButton.SetDynamicResource(Button.TextColorProperty, "Primary");
        connectButton.CornerRadius = 0;
        connectButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.ConnectCommand", source: root));
        // Connect passes the item's GUID, while edit and delete pass its ID.
        connectButton.SetBinding(Button.CommandParameterProperty, new Binding("GUID"));
        actions.Children.Add(connectButton);

        // The caption is a fixed literal, not a Translate key. The button has no visibility
        // binding and no parameter, so it shows on every cell and its command receives null.
        var versionButton = new Button
        {
            Text = "Version",
            Padding = new Thickness(4, 0)
        };
        versionButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "BlueTORRENEX");
        versionButton.SetValue(VisualElement.StyleProperty, FindStaticResource("bt_BigBigTitleStyle"));
        versionButton.SetValue(Button.FontFamilyProperty, FindStaticResource("BoldFont"));
        versionButton.HorizontalOptions = LayoutOptions.End;
        versionButton.VerticalOptions = LayoutOptions.Center;
        versionButton.SetDynamicResource(Button.TextColorProperty, "White");
        versionButton.CornerRadius = 0;
        versionButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.VersionCommand", source: root));
        actions.Children.Add(versionButton);

        content.Children.Add(actions);
        stackParent.Children.Add(content);
        frame.Content = stackParent;
        cell.View = frame;
        return cell;
    }

    /// <summary>
    /// Passing a null service provider means the extension resolves the key without any XAML
    /// context. Each caption is fixed when the cell is built.
    /// </summary>
    private static object Translate(string key)
    {
        return ((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
    }

    private object FindStaticResource(string key)
    {
        // A key on the page overrides the same key on the application. If the application has no
        // such key, its dictionary indexer throws KeyNotFoundException. If Application.Current is
        // null, the method returns null.
        if (Resources.TryGetValue(key, out var value))
            return value;
        return Application.Current?.Resources[key];
    }
}
