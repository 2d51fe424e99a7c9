/*
 * Builds the tracks page in code: a full-screen background image sits under a vertical stack that
 * holds a custom navigation bar and a tab view with preloaded and custom tracks. Each tab pairs a
 * wrapping card list, bound to the view model's collections, with an empty-state frame whose
 * visibility binding is the inverse of the list's. Colors come from dynamic resources, fonts and
 * styles are read once from application resources, and texts come from translation keys. Tab
 * changes reach the view model through its ChangeTabCommand.
 */
using Evvilio.ViewModels;
using Evvilio.Converters;
using Evvilio.Helper;
using Evvilio.Views.NavigationBar;
using CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;
using Syncfusion.Maui.TabView;

namespace Evvilio.Views;

/// <summary>
/// Estructura inicial que definira la vista sobre Tracks
/// </summary>
public partial class TracksPage : ContentPage
{
    /// <summary>
    /// Constructor de la página de configuración de circuitos.
    /// Tiene 2 pestañas, Precargados y Custom.
    /// </summary>
    TracksPage root;
    CustomNavigationBar CustomNavigation;
    SfTabView TabView;

    public TracksPage()
    {
        // The tree is built first, including the name registration of the navigation bar, and only
        // then is the view model that receives this page created.
        InitializeComponent();

        this.BindingContext = new TracksViewModel(this);
    }

    private void InitializeComponent()
    {
        var boolInverse = new InverseBoolConverter();
        Resources = new ResourceDictionary();
        Resources.Add("boolInverse", boolInverse);

        root = this;
        SetTranslated(this, Page.TitleProperty, "TracksPage_Title");
        Shell.SetNavBarIsVisible(this, false);
        SetValue(Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, false);

        var grid = new Grid
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            ColumnSpacing = 0,
            IgnoreSafeArea = true,
        };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        // Estilo de las pestañas: estados Normal y Selected
        var normalState = new VisualState { Name = "Normal" };
        normalState.Setters.Add(new Setter { Property = SfTabItem.TextColorProperty, Value = new DynamicResource("Dark_Gray") });
        normalState.Setters.Add(new Setter { Property = SfTabItem.FontFamilyProperty, Value = StaticResource("ExtraBoldItalicFont") });
        normalState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });

        var selectedState = new VisualState { Name = "Selected" };
        selectedState.Setters.Add(new Setter { Property = SfTabItem.TextColorProperty, Value = new DynamicResource("White") });
        selectedState.Setters.Add(new Setter { Property = SfTabItem.FontFamilyProperty, Value = StaticResource("ExtraBoldItalicFont") });
        selectedState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("Dark_Gray") });

        var stateGroup = new VisualStateGroup();
        stateGroup.States.Add(normalState);
        stateGroup.States.Add(selectedState);
        var stateGroups = new VisualStateGroupList();
        stateGroups.Add(stateGroup);

        var tabItemStyle = new Style(typeof(SfTabItem));
        tabItemStyle.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = stateGroups });
        grid.Resources.Add(tabItemStyle);

        grid.Children.Add(new Image
        {
            Source = ImageSource.FromFile("backgroundgeneral.jpg"),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Aspect = Aspect.AspectFill,
        });

        var mainStack = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Spacing = 0,
            IgnoreSafeArea = true,
        };

        CustomNavigation = new CustomNavigationBar();
        // Named as a XAML page would, for the view model's FindByName.
        NameScope.SetNameScope(this, new NameScope());
        ((INameScope)NameScope.GetNameScope(this)).RegisterName("CustomNavigation", CustomNavigation);
        mainStack.Children.Add(CustomNavigation);

        TabView = new SfTabView
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            TabHeaderPadding = new Thickness(10, 0, 0, 0),
            TabWidthMode = TabWidthMode.SizeToContent,
            TabBarHeight = 40,
            VerticalOptions = LayoutOptions.FillAndExpand,
        };
        TabView.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");
        TabView.SetDynamicResource(SfTabView.TabBarBackgroundProperty, "Light_Gray");
        TabView.SetDynamicResource(SfTabView.IndicatorBackgroundProperty, "Dark_Gray");
        Grid.SetRow(TabView, 0);
        Grid.SetColumn(TabView, 0);

        var selectionChangedBehavior = new EventToCommandBehavior { EventName = "SelectionChanged" };
        selectionChangedBehavior.SetBinding(EventToCommandBehavior.CommandProperty, new Binding("BindingContext.ChangeTabCommand", source: this));
        TabView.Behaviors.Add(selectionChangedBehavior);

        // Pestaña de circuitos precargados
        var preloadedTab = new SfTabItem { VerticalOptions = LayoutOptions.FillAndExpand };
        SetTranslated(preloadedTab, SfTabItem.HeaderProperty, "TracksPage_1");
        preloadedTab.SetDynamicResource(SfTabItem.TextColorProperty, "White");

        var preloadedScroll = CreateScrollView();
        var preloadedStack = CreateContentStack();

        var preloadedList = CreateFlexLayout(4);
        preloadedList.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("ListTracks"));
        preloadedList.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasCustom"));
        var trackTemplate = new TrackTemplate { root = this };
        preloadedList.SetValue(BindableLayout.ItemTemplateProperty, new DataTemplate(trackTemplate.LoadDataTemplate));
        preloadedStack.Children.Add(preloadedList);

        var preloadedEmptyFrame = new Frame
        {
            CornerRadius = 10,
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 0, 4),
            HasShadow = false,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.CenterAndExpand,
        };
        Grid.SetRow(preloadedEmptyFrame, 0);
        Grid.SetColumn(preloadedEmptyFrame, 0);
        preloadedEmptyFrame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "Dark_Gray");
        preloadedEmptyFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasCustom", converter: boolInverse));

        var preloadedEmptyStack = new StackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(12, 4),
        };
        preloadedEmptyStack.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");
        preloadedEmptyStack.Children.Add(CreateTitleLabel("SettingsPage_8"));
        preloadedEmptyStack.Children.Add(CreateMessageLabel("General_NoData"));
        preloadedEmptyFrame.Content = preloadedEmptyStack;
        preloadedStack.Children.Add(preloadedEmptyFrame);

        preloadedScroll.Content = preloadedStack;
        preloadedTab.Content = preloadedScroll;
        TabView.Items.Add(preloadedTab);

        // Pestaña de circuitos personalizados
        var customTab = new SfTabItem();
        SetTranslated(customTab, SfTabItem.HeaderProperty, "TracksPage_2");
        customTab.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCustom", converter: boolInverse));

        var customScroll = CreateScrollView();
        var customStack = CreateContentStack();

        var customList = CreateFlexLayout(10);
        customList.SetBinding(VisualElement.IsVisibleProperty, new Binding("Data", converter: boolInverse));
        customList.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("ListData"));
        var customTrackTemplate = new CustomTrackTemplate { root = this };
        customList.SetValue(BindableLayout.ItemTemplateProperty, new DataTemplate(customTrackTemplate.LoadDataTemplate));
        customStack.Children.Add(customList);

        var customEmptyFrame = new Frame
        {
            CornerRadius = 10,
            HasShadow = false,
            Padding = new Thickness(4),
            Margin = new Thickness(8),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
        };
        customEmptyFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("Data"));

        var customEmptyStack = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(12, 4),
        };
        customEmptyStack.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");
        customEmptyStack.Children.Add(CreateTitleLabel("SettingsPage_8"));
        customEmptyStack.Children.Add(CreateMessageLabel("NewCarPage_03"));
        customEmptyFrame.Content = customEmptyStack;
        customStack.Children.Add(customEmptyFrame);

        customScroll.Content = customStack;
        customTab.Content = customScroll;
        TabView.Items.Add(customTab);

        mainStack.Children.Add(TabView);
        grid.Children.Add(mainStack);
        Content = grid;
    }

    private static ScrollView CreateScrollView()
    {
        return new ScrollView
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Always,
            VerticalScrollBarVisibility = ScrollBarVisibility.Default,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
        };
    }

    private static StackLayout CreateContentStack()
    {
        return new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Fill,
        };
    }

    /// <summary>
    /// Children flow in rows from left to right and wrap to a new row when full. The margin applies
    /// to all four sides: 4 for the preloaded list and 10 for the custom one.
    /// </summary>
    private static FlexLayout CreateFlexLayout(double margin)
    {
        var flex = new FlexLayout
        {
            Margin = new Thickness(margin),
            AlignItems = FlexAlignItems.Start,
            FlowDirection = FlowDirection.LeftToRight,
            Direction = FlexDirection.Row,
            JustifyContent = FlexJustify.Start,
            Wrap = FlexWrap.Wrap,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Fill,
        };
        FlexLayout.SetAlignSelf(flex, FlexAlignSelf.Start);
        return flex;
    }

    private Label CreateTitleLabel(string textKey)
    {
        var label = new Label();
        label.SetValue(VisualElement.StyleProperty, StaticResource("BigTitleStyle"));
        label.SetValue(Label.FontFamilyProperty, StaticResource("ExtraBoldItalicFont"));
        label.HorizontalOptions = LayoutOptions.Center;
        label.HorizontalTextAlignment = TextAlignment.Center;
        SetTranslated(label, Label.TextProperty, textKey);
        label.SetDynamicResource(Label.TextColorProperty, "White");
        label.SetDynamicResource(VisualElement.BackgroundColorProperty, "RedTORRENEX");
        label.Padding = new Thickness(12, 4);
        return label;
    }

    private Label CreateMessageLabel(string textKey)
    {
        var label = new Label();
        label.SetValue(VisualElement.StyleProperty, StaticResource("NormalTitleStyle"));
        label.SetValue(Label.FontFamilyProperty, StaticResource("ExtraBoldItalicFont"));
        label.HorizontalOptions = LayoutOptions.Center;
        label.HorizontalTextAlignment = TextAlignment.Center;
        SetTranslated(label, Label.TextProperty, textKey);
        label.SetDynamicResource(Label.TextColorProperty, "Secondary");
        return label;
    }

    private static void SetTranslated(BindableObject target, BindableProperty property, string key)
    {
        // The key is resolved once, with no service provider, and stored as a plain value, so the
        // text is fixed when the page is built.
        var value = ((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        target.SetValue(property, value);
    }

    private static object StaticResource(string key)
    {
        // Unlike the dynamic resources, this value is read only once, and a missing key makes the
        // dictionary indexer throw.
        return Application.Current.Resources[key];
    }
}
