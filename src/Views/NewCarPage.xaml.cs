/*
 * Builds the new-car page in code: when the bound Data flag is true a loading panel shows,
 * otherwise brand tabs and the ListData car list show.
 */
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Microsoft.Maui.Layouts;
using Evvilio.Converters;
using Evvilio.Helper;
using Evvilio.Views.NavigationBar;
using Syncfusion.Maui.TabView;

namespace Evvilio.Views;

public partial class NewCarPage : ContentPage
{
    NewCarPage root;
    CustomNavigationBar CustomNavigation;
    SfTabView MainTabView;

    private void InitializeComponent()
    {
        var boolInverse = new InverseBoolConverter();
        var imageConverter = new ImageConverter();
        Resources = new ResourceDictionary
        {
            { "boolInverse", boolInverse },
            { "imageConverter", imageConverter }
        };

        root = this;

        Title = TranslateExtension.GetTranslate("NewCarPage_01");
        Shell.SetNavBarIsVisible(this, false);
        On<iOS>().SetUseSafeArea(false);

        var mainGrid = new Grid
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            ColumnSpacing = 0,
            IgnoreSafeArea = true,
            RowDefinitions = { new RowDefinition(GridLength.Star) },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) }
        };

        var background = new Image
        {
            Source = ImageSource.FromFile("backgroundgeneral.jpg"),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Aspect = Aspect.AspectFill
        };
        mainGrid.Children.Add(background);

        var pageLayout = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Spacing = 0,
            IgnoreSafeArea = true
        };

        CustomNavigation = new CustomNavigationBar();
        pageLayout.Children.Add(CustomNavigation);

        var scrollView = new ScrollView
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Default,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };

        var contentLayout = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Fill,
            IgnoreSafeArea = true
        };

        MainTabView = new SfTabView
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            TabWidthMode = TabWidthMode.SizeToContent
        };
        MainTabView.SetBinding(VisualElement.IsVisibleProperty, new Binding("Data", converter: boolInverse));
        MainTabView.SetDynamicResource(SfTabView.TabBarBackgroundProperty, "Dark_Gray");
        MainTabView.SetDynamicResource(SfTabView.IndicatorBackgroundProperty, "RedTORRENEX");

        string[] brands =
        {
            "ASTON MARTIN", "AUDI", "BMW", "CORVETTE", "CUPRA", "FORD", "HYUNDAI",
            "LANCIA", "MERCEDES", "MG", "PLYMOUTH", "PORCHE", "TOYOTA"
        };
        foreach (var brand in brands)
        {
            var tabItem = new SfTabItem { Header = brand };
            tabItem.SetDynamicResource(SfTabItem.TextColorProperty, "White");
            MainTabView.Items.Add(tabItem);
        }
        contentLayout.Children.Add(MainTabView);

        var carItemsLayout = new FlexLayout
        {
            Margin = new Thickness(4),
            AlignItems = FlexAlignItems.End,
            FlowDirection = FlowDirection.LeftToRight,
            Direction = FlexDirection.Column,
            JustifyContent = FlexJustify.End,
            Wrap = FlexWrap.Wrap,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Fill
        };
        FlexLayout.SetAlignSelf(carItemsLayout, FlexAlignSelf.Start);
        carItemsLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("Data", converter: boolInverse));
        carItemsLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("ListData"));
        var itemTemplate = new ListDataTemplate { root = this };
        BindableLayout.SetItemTemplate(carItemsLayout, new DataTemplate(itemTemplate.LoadDataTemplate));
        contentLayout.Children.Add(carItemsLayout);

        var loadingLayout = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Padding = new Thickness(12, 4)
        };
        loadingLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("Data"));
        loadingLayout.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");

        var loadingLabel = new Label
        {
            Style = (Style)Application.Current!.Resources["BigTitleStyle"],
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Text = TranslateExtension.GetTranslate("General_Loading"),
            Padding = new Thickness(12, 4)
        };
        loadingLabel.SetValue(Label.FontFamilyProperty, Application.Current.Resources["ExtraBoldItalicFont"]);
        loadingLabel.SetDynamicResource(Label.TextColorProperty, "White");
        loadingLabel.SetDynamicResource(VisualElement.BackgroundColorProperty, "RedTORRENEX");
        loadingLayout.Children.Add(loadingLabel);

        var hintLabel = new Label
        {
            Style = (Style)Application.Current.Resources["NormalTitleStyle"],
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Text = TranslateExtension.GetTranslate("NewCarPage_03")
        };
        hintLabel.SetValue(Label.FontFamilyProperty, Application.Current.Resources["ExtraBoldItalicFont"]);
        hintLabel.SetDynamicResource(Label.TextColorProperty, "Secondary");
        loadingLayout.Children.Add(hintLabel);

        contentLayout.Children.Add(loadingLayout);

        scrollView.Content = contentLayout;
        pageLayout.Children.Add(scrollView);
        mainGrid.Children.Add(pageLayout);

        Content = mainGrid;
    }
}
