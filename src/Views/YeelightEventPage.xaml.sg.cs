/*
 * Builds, in code, the list cell for one Yeelight event: a horizontal row with a bulb icon, a
 * column with the name and the effect and intensity details, and edit and delete buttons on the
 * right. Data bindings without a source read from the cell's own binding context, which is the
 * item. Command bindings use the page as their source, so they reach commands on the page's view
 * model and pass the item's ID or InternalID as the parameter. Styles and fonts come from
 * FindStaticResource, which checks the page and then the application. Colors are dynamic
 * resources.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;

namespace Evvilio.Views;

public partial class YeelightEventPage : ContentPage
{
	/// <summary>
	/// Each call builds a new, separate view tree, so no control is shared between cells; the same
	/// method serves every item because unsourced bindings follow whatever binding context the cell
	/// receives.
	/// </summary>
	private ViewCell CreateEventItemCell()
	{
		var row = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			Padding = new Thickness(0, 10, 10, 10)
		};
		// A dynamic resource tracks later replacement of the "White" key, unlike the one-time
		// FindStaticResource lookups used for styles and fonts.
		row.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");

		var identifyTap = new TapGestureRecognizer();
		// With source set to the page, the path goes through the page's BindingContext to
		// IdentifyCommand; without it, the binding would look for IdentifyCommand on the item and
		// find nothing.
		identifyTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.IdentifyCommand", source: this));
		// This binding has no source, so it reads ID from the item; a tap on the row itself, not
		// on a button, sends that ID.
		identifyTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("ID"));
		row.GestureRecognizers.Add(identifyTap);

		row.Children.Add(new Image
		{
			BackgroundColor = Colors.Transparent,
			HorizontalOptions = LayoutOptions.End,
			VerticalOptions = LayoutOptions.Center,
			Source = ImageSource.FromFile("bulb"),
			WidthRequest = 48,
			HeightRequest = 48,
			IsEnabled = false
		});

		var infoStack = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			HorizontalOptions = LayoutOptions.StartAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Padding = new Thickness(8, 0)
		};

		var nameRow = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			HorizontalOptions = LayoutOptions.StartAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Spacing = 20
		};

		var nameLabel = new Label
		{
			HorizontalOptions = LayoutOptions.Start,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			Style = (Style)FindStaticResource("BigBigTitleStyle"),
			FontFamily = (string)FindStaticResource("ExtraBoldItalicFont")
		};
		nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
		nameLabel.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");
		nameRow.Children.Add(nameLabel);

		var changeNameButton = new ImageButton
		{
			BackgroundColor = Colors.Transparent,
			HorizontalOptions = LayoutOptions.EndAndExpand,
			VerticalOptions = LayoutOptions.Center,
			Source = ImageSource.FromFile("edit"),
			WidthRequest = 24,
			HeightRequest = 24
		};
		changeNameButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.ChangeNameCommand", source: this));
		// Renaming passes InternalID, while identify, edit and delete all pass ID.
		changeNameButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("InternalID"));
		nameRow.Children.Add(changeNameButton);

		var disconnectedChip = new SfChip
		{
			Text = "Desconectado",
			FontSize = Device.GetNamedSize(NamedSize.Small, typeof(SfChip)),
			HorizontalOptions = LayoutOptions.Start,
			VerticalOptions = LayoutOptions.Center,
			ShowCloseButton = false
		};
		// Visibility follows Connected through the converter stored under the "boolInverse" key.
		disconnectedChip.SetBinding(VisualElement.IsVisibleProperty, new Binding("Connected", converter: (IValueConverter)FindStaticResource("boolInverse")));
		disconnectedChip.SetDynamicResource(VisualElement.BackgroundColorProperty, "Light_Gray");
		disconnectedChip.SetDynamicResource(SfChip.TextColorProperty, "Primary");
		nameRow.Children.Add(disconnectedChip);

		infoStack.Children.Add(nameRow);

		var effectRow = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			HorizontalOptions = LayoutOptions.StartAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Spacing = 10
		};

		var effectLabel = new Label
		{
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			Style = (Style)FindStaticResource("BigTitleStyle"),
			FontFamily = (string)FindStaticResource("LightFont")
		};
		effectLabel.SetBinding(Label.TextProperty, new Binding("EffectName"));
		effectLabel.SetDynamicResource(Label.TextColorProperty, "Primary");
		effectRow.Children.Add(effectLabel);

		// The fill is fixed and not bound, so every item shows the same red dot.
		effectRow.Children.Add(new Ellipse
		{
			Fill = Brush.Red,
			WidthRequest = 24,
			HeightRequest = 24,
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center
		});

		var intensityRow = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			HorizontalOptions = LayoutOptions.StartAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Spacing = 4
		};

		intensityRow.Children.Add(new Image
		{
			Source = ImageSource.FromFile("sun"),
			HeightRequest = 24,
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center
		});

		var intensityLabel = new Label
		{
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			Style = (Style)FindStaticResource("BigTitleStyle"),
			FontFamily = (string)FindStaticResource("LightFont")
		};
		intensityLabel.SetBinding(Label.TextProperty, new Binding("Intensity"));
		intensityLabel.SetDynamicResource(Label.TextColorProperty, "Primary");
		intensityRow.Children.Add(intensityLabel);

		// Nesting the intensity row inside the effect row puts the effect name, dot, sun icon and
		// intensity value on one line below the name row.
		effectRow.Children.Add(intensityRow);
		infoStack.Children.Add(effectRow);
		row.Children.Add(infoStack);

		var editButton = new ImageButton
		{
			BackgroundColor = Colors.Transparent,
			HorizontalOptions = LayoutOptions.EndAndExpand,
			VerticalOptions = LayoutOptions.Center,
			Source = ImageSource.FromFile("edit"),
			WidthRequest = 32,
			HeightRequest = 32,
			Margin = new Thickness(8)
		};
		editButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.EditCommand", source: this));
		editButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("ID"));
		row.Children.Add(editButton);

		var deleteButton = new ImageButton
		{
			BackgroundColor = Colors.Transparent,
			HorizontalOptions = LayoutOptions.End,
			VerticalOptions = LayoutOptions.Center,
			Source = ImageSource.FromFile("delete"),
			WidthRequest = 32,
			HeightRequest = 32
		};
		deleteButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.DeleteCommand", source: this));
		deleteButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("ID"));
		row.Children.Add(deleteButton);

		// The row becomes the cell's view; the cell's binding context then flows down to every
		// unsourced binding above.
		return new ViewCell { View = row };
	}

	/// <summary>
	/// Looks in the page's own Resources first, so a page key hides an application key with the
	/// same name. It falls back to the application dictionary and returns null when neither has the
	/// key or when Application.Current is null.
	/// </summary>
	private object FindStaticResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
			return value;
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
			return value;
		return null;
	}
}
