/*
 * Builds the cars page in code: a background image under a stack holding the navigation bar, an
 * icon bar switching list and grid view, and two containers of which the bound Mode flag shows
 * one. In each container, a true Data flag shows a loading label and a false one shows the
 * ListData items. The view model receives the page and finds named elements through the registered
 * name scope.
 */
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;
using Evvilio.Converters;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.ViewModels;
using Evvilio.Views.Base;
using Evvilio.Views.NavigationBar;

namespace Evvilio.Views;

public partial class CarsPage : ContentPage
{
	CarsPage root;
	CustomNavigationBar CustomNavigation;
	ListView ItemsListView;
	StackLayout emptyList;
	Label lblEmpty;

	public CarsPage()
	{
		InitializeComponent();
		BindingContext = new CarsViewModel(this);

		GeneralSettings.OnThemeChanged += UpdateTheme;
	}

	void UpdateTheme()
	{
		if (this.Resources.TryGetValue("root", out var value) && value is StackLayout stk)
		{
			stk.BackgroundColor = Helpers.ThemeHelper.GetColor("PrimaryDark");
		}
	}

	private void InitializeComponent()
	{
		root = this;

		Resources = new ResourceDictionary
		{
			{ "boolInverse", new InverseBoolConverter() },
			{ "imageConverter", new ImageConverter() }
		};

		Shell.SetNavBarIsVisible(this, false);
		SetValue(Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, false);

		var inverseBool = (IValueConverter)Resources["boolInverse"];

		var grid = new Grid
		{
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			ColumnSpacing = 0,
			IgnoreSafeArea = true,
			RowDefinitions = { new RowDefinition(GridLength.Star) },
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star) }
		};

		grid.Children.Add(new Image
		{
			Source = "backgroundgeneral.jpg",
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Aspect = Aspect.AspectFill
		});

		var mainStack = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Spacing = 0,
			IgnoreSafeArea = true
		};

		CustomNavigation = new CustomNavigationBar();
		mainStack.Children.Add(CustomNavigation);
		// The view model finds these by name, as on the pages built from XAML.
		Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, new Microsoft.Maui.Controls.Internals.NameScope());
		((Microsoft.Maui.Controls.Internals.INameScope)this).RegisterName("CustomNavigation", CustomNavigation);

		var viewModeBar = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.Fill,
			Padding = new Thickness(4),
			Spacing = 16,
			IgnoreSafeArea = true
		};
		viewModeBar.SetDynamicResource(VisualElement.BackgroundColorProperty, "Dark_Gray");
		viewModeBar.Children.Add(CreateViewModeIcon("listicon.png", LayoutOptions.EndAndExpand, "BindingContext.ListViewCommand"));
		viewModeBar.Children.Add(CreateViewModeIcon("gridicon.png", LayoutOptions.Start, "BindingContext.GridViewCommand"));
		mainStack.Children.Add(viewModeBar);

		var listContainer = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Padding = new Thickness(8)
		};
		listContainer.SetBinding(VisualElement.IsVisibleProperty, new Binding("Mode", converter: inverseBool));

		ItemsListView = new ListView(ListViewCachingStrategy.RecycleElement)
		{
			VerticalOptions = LayoutOptions.FillAndExpand,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			HasUnevenRows = true,
			SelectionMode = ListViewSelectionMode.None,
			BackgroundColor = Colors.Transparent,
			IsPullToRefreshEnabled = false,
			SeparatorColor = Colors.Transparent,
			Footer = ""
		};
		ItemsListView.SetBinding(VisualElement.IsVisibleProperty, new Binding("Data", converter: inverseBool));
		ItemsListView.SetBinding(ListView.ItemsSourceProperty, "ListData");
		ItemsListView.SetBinding(ListView.RefreshCommandProperty, "LoadItemsCommand");
		ItemsListView.SetBinding(ListView.IsRefreshingProperty, new Binding("IsBusy", BindingMode.OneWay));
		ItemsListView.SetValue(Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.ListView.RowAnimationsEnabledProperty, false);
		ItemsListView.ItemTemplate = new DataTemplate(LoadListItemTemplate);
		listContainer.Children.Add(ItemsListView);

		emptyList = new StackLayout
		{
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			Padding = new Thickness(12, 4)
		};
		emptyList.SetBinding(VisualElement.IsVisibleProperty, "Data");
		emptyList.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");

		lblEmpty = CreateLoadingLabel();
		((Microsoft.Maui.Controls.Internals.INameScope)this).RegisterName("lblEmpty", lblEmpty);
		emptyList.Children.Add(lblEmpty);
		listContainer.Children.Add(emptyList);
		mainStack.Children.Add(listContainer);

		var gridContainer = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand
		};
		gridContainer.SetBinding(VisualElement.IsVisibleProperty, "Mode");

		var itemsFlex = new FlexLayout
		{
			Margin = new Thickness(4),
			AlignItems = FlexAlignItems.Start,
			FlowDirection = FlowDirection.LeftToRight,
			Direction = FlexDirection.Row,
			JustifyContent = FlexJustify.Start,
			Wrap = FlexWrap.Wrap,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand
		};
		FlexLayout.SetAlignSelf(itemsFlex, FlexAlignSelf.Start);
		itemsFlex.SetBinding(VisualElement.IsVisibleProperty, new Binding("Data", converter: inverseBool));
		itemsFlex.SetBinding(BindableLayout.ItemsSourceProperty, "ListData");
		BindableLayout.SetItemTemplate(itemsFlex, new DataTemplate(LoadGridItemTemplate));
		gridContainer.Children.Add(itemsFlex);

		var loadingFrame = new Frame
		{
			CornerRadius = 10,
			Padding = new Thickness(4),
			Margin = new Thickness(0, 0, 0, 4),
			HasShadow = false,
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.CenterAndExpand
		};
		Grid.SetRow(loadingFrame, 0);
		Grid.SetColumn(loadingFrame, 0);
		loadingFrame.SetBinding(VisualElement.IsVisibleProperty, "Data");

		var loadingStack = new StackLayout
		{
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			Padding = new Thickness(12, 4)
		};
		loadingStack.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");
		loadingStack.Children.Add(CreateLoadingLabel());
		loadingFrame.Content = loadingStack;
		gridContainer.Children.Add(loadingFrame);
		mainStack.Children.Add(gridContainer);

		grid.Children.Add(mainStack);
		Content = grid;
	}

	Image CreateViewModeIcon(string file, LayoutOptions horizontalOptions, string commandPath)
	{
		var icon = new Image
		{
			Source = file,
			BackgroundColor = Colors.Transparent,
			HorizontalOptions = horizontalOptions,
			VerticalOptions = LayoutOptions.Center,
			WidthRequest = 32,
			HeightRequest = 32,
			Aspect = Aspect.AspectFit
		};

		var tap = new TapGestureRecognizer();
		// Binding with root as source resolves the path against the page's BindingContext, so taps
		// run the view model's list or grid command.
		tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath, source: root));
		icon.GestureRecognizers.Add(tap);

		return icon;
	}

	Label CreateLoadingLabel()
	{
		var label = new Label
		{
			Style = (Style)Application.Current.Resources["BigTitleStyle"]
		};
		label.SetValue(Label.FontFamilyProperty, Application.Current.Resources["ExtraBoldItalicFont"]);
		label.HorizontalOptions = LayoutOptions.Center;
		label.HorizontalTextAlignment = TextAlignment.Center;
		// Calls the translate extension directly, with no service provider, to get the localized
		// loading text.
		label.SetValue(Label.TextProperty, ((IMarkupExtension)new TranslateExtension { Text = "General_Loading" }).ProvideValue(null));
		label.SetDynamicResource(Label.TextColorProperty, "White");
		label.SetDynamicResource(VisualElement.BackgroundColorProperty, "RedTORRENEX");
		label.Padding = new Thickness(12, 4);

		return label;
	}
}
