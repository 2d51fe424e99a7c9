/*
 * Builds, in code, the data template for each car tile on the add-car page, and looks up styles
 * and fonts by key. A tile layers an image, a translucent title band and the car name in one grid
 * cell, with a link button below. Tapping the tile or the button runs a command taken from the
 * binding context of the element named root, passing the item's Name. FindResource looks in the
 * page's resources first, then the application's.
 */
using Microsoft.Maui.Graphics;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Services;
using SQLite;


namespace Evvilio.Views;

public partial class NewCarPage : ContentPage
{
	public NewCarPage()
	{
		InitializeComponent();
	}

	// Tile shown for every car that can be added
	private DataTemplate CreateCarTemplate()
	{
		return new DataTemplate(() =>
		{
			// Runs each time the template builds a tile. The commands bind through root because a
			// tile's own binding context is the car item, which has no commands.
			var root = FindByName("root");

			var frame = new Frame
			{
				HasShadow = false,
				HeightRequest = 150,
				WidthRequest = 150,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Fill,
				CornerRadius = 4,
				Padding = new Thickness(0),
				Margin = new Thickness(4)
			};
			// Dynamic resources keep following their keys, so replacing these colors later also
			// recolors tiles already built.
			frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "controllerColor");
			frame.SetDynamicResource(Frame.BorderColorProperty, "Light_Gray");

			var tap = new TapGestureRecognizer();
			tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.AddCommand", source: root));
			// The tap passes the same Name as the link button, so the two commands tell cars apart
			// only by name.
			tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("Name"));
			frame.GestureRecognizers.Add(tap);

			var content = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Fill
			};

			var grid = new Grid
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(0),
				ColumnSpacing = 0,
				RowDefinitions = { new RowDefinition(GridLength.Star) },
				ColumnDefinitions = { new ColumnDefinition(GridLength.Star) }
			};

			var image = new Image
			{
				BackgroundColor = Colors.Transparent,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				WidthRequest = 150,
				HeightRequest = 150,
				Aspect = Aspect.AspectFill
			};
			image.SetBinding(Image.SourceProperty, new Binding("ImageSource.Image", BindingMode.OneWay));
			Grid.SetRow(image, 0);
			Grid.SetColumn(image, 0);
			grid.Children.Add(image);

			// The 0.8 opacity sits on a separate band beneath titleLayout in the same cell. Put on
			// the label's own parent, it would fade the text too.
			var titleBackground = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Start,
				HeightRequest = 30,
				Opacity = 0.8,
				Spacing = 0
			};
			titleBackground.SetDynamicResource(VisualElement.BackgroundColorProperty, "Dark_Gray");
			Grid.SetRow(titleBackground, 0);
			Grid.SetColumn(titleBackground, 0);
			grid.Children.Add(titleBackground);

			var titleLayout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Start,
				HeightRequest = 30,
				BackgroundColor = Colors.Transparent,
				Spacing = 0
			};
			Grid.SetRow(titleLayout, 0);
			Grid.SetColumn(titleLayout, 0);

			// Style and font are fetched once per tile. A missing key gives null through the as
			// casts, which leaves the defaults. FontFamily, being a local value, wins over any
			// font the style sets.
			var title = new Label
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Padding = new Thickness(4, 0),
				Style = FindResource("BigTitleStyle") as Style,
				FontFamily = FindResource("ExtraBoldItalicFont") as string
			};
			title.SetBinding(Label.TextProperty, new Binding("Name"));
			title.SetDynamicResource(Label.TextColorProperty, "White");
			titleLayout.Children.Add(title);
			grid.Children.Add(titleLayout);

			content.Children.Add(grid);

			var linkButton = new Button
			{
				Text = "Ver en TORRENEX",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				HeightRequest = 34,
				CornerRadius = 0,
				Style = FindResource("bt_MainTitleStyle") as Style
			};
			linkButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.OpenLinkCommand", source: root));
			linkButton.SetBinding(Button.CommandParameterProperty, new Binding("Name"));
			linkButton.SetDynamicResource(Button.TextColorProperty, "White");
			linkButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "RedTORRENEX");
			content.Children.Add(linkButton);

			frame.Content = content;
			return frame;
		});
	}

	/// <summary>
	/// Page resources take priority over application resources. A missing key, or a null
	/// Application.Current, returns null.
	/// </summary>
	private object FindResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
			return value;
		return Application.Current != null && Application.Current.Resources.TryGetValue(key, out value) ? value : null;
	}
}
