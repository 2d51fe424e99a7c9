/*
 * Builds a page in code with a navigation bar, a tappable scan bar, a pull-to-refresh list and an
 * empty-state panel, all bound to a view model made in the constructor. The bound "Data" flag
 * shows the empty panel and hides the list and scan bar. The built elements are also registered by
 * name.
 */
using CommunityToolkit.Maui.Core;
using Evvilio.ViewModels;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using YeelightAPI;
using Plugin.Maui.Audio;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Color = Microsoft.Maui.Graphics.Color;
using Microsoft.Maui.Media;
using Microsoft.Maui.Controls;
using Evvilio.Converters;
using Evvilio.Helper;
using Evvilio.Views.NavigationBar;

namespace Evvilio.Views
{
    public partial class YeelightEventPage : ContentPage
    {
        YeelightEventPage root;
        CustomNavigationBar CustomNavigation;
        Label findTxt;
        ListView ItemsListView;
        StackLayout emptyList;
        Label lblEmpty;

        public YeelightEventPage(string name)
        {
            // This runs first so the named elements exist before the view model receives this
            // page.
            InitializeComponent();
            // The texts are those set in InitializeComponent; the view model titles the bar.
            BindingContext = new YeeLightLightsViewModel(this, name);
        }

        /// <summary>
        /// This is null whenever the binding context is not this view model type.
        /// </summary>
        YeeLightLightsViewModel viewModel => this.BindingContext as YeeLightLightsViewModel;

        private void InitializeComponent()
        {
            var boolInverse = new InverseBoolConverter();
            var imageConverter = new ImageConverter();
            var resources = new ResourceDictionary();
            resources.Add("boolInverse", boolInverse);
            resources.Add("imageConverter", imageConverter);

            root = this;
            Resources = resources;
            SetValue(Shell.NavBarIsVisibleProperty, false);
            BackgroundImageSource = ImageSource.FromFile("backgroundparty");
            SetValue(Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, false);

            var pageLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IgnoreSafeArea = true
            };

            var contentLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };

            CustomNavigation = new CustomNavigationBar();
            contentLayout.Children.Add(CustomNavigation);

            var scanBar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(10, 10, 10, 10)
            };
            scanBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("Data", converter: boolInverse));
            scanBar.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");

            var scanTap = new TapGestureRecognizer();
            scanTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ScanDevicesCommand", source: root));
            scanBar.GestureRecognizers.Add(scanTap);

            findTxt = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            findTxt.SetValue(Label.TextProperty, Translate("LightStudio_16"));
            findTxt.SetValue(VisualElement.StyleProperty, Application.Current.Resources["MainTitleStyle"]);
            findTxt.SetValue(Label.FontFamilyProperty, Application.Current.Resources["LightFont"]);
            findTxt.SetDynamicResource(Label.TextColorProperty, "Dark_Gray");
            scanBar.Children.Add(findTxt);
            contentLayout.Children.Add(scanBar);

            ItemsListView = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HasUnevenRows = true,
                SelectionMode = ListViewSelectionMode.None,
                IsPullToRefreshEnabled = true,
                Footer = ""
            };
            ItemsListView.SetBinding(ListView.ItemsSourceProperty, new Binding("ListData"));
            ItemsListView.SetBinding(VisualElement.IsVisibleProperty, new Binding("Data", converter: boolInverse));
            ItemsListView.SetBinding(ListView.RefreshCommandProperty, new Binding("LoadItemsCommand"));
            ItemsListView.SetBinding(ListView.IsRefreshingProperty, new Binding("IsBusy", BindingMode.OneWay));
            ItemsListView.ItemTemplate = new DataTemplate(CreateEventItemCell);
            contentLayout.Children.Add(ItemsListView);

            emptyList = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(12, 4)
            };
            emptyList.SetBinding(VisualElement.IsVisibleProperty, new Binding("Data"));
            emptyList.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");

            lblEmpty = new Label();
            lblEmpty.SetValue(VisualElement.StyleProperty, Application.Current.Resources["MainTitleStyle"]);
            lblEmpty.SetValue(Label.FontFamilyProperty, Application.Current.Resources["ExtraBoldItalicFont"]);
            lblEmpty.HorizontalOptions = LayoutOptions.Center;
            lblEmpty.HorizontalTextAlignment = TextAlignment.Center;
            lblEmpty.SetValue(Label.TextProperty, Translate("LightStudio_13"));
            lblEmpty.SetDynamicResource(Label.TextColorProperty, "White");
            lblEmpty.SetDynamicResource(VisualElement.BackgroundColorProperty, "RedSCX");
            lblEmpty.Padding = new Thickness(12, 4);
            emptyList.Children.Add(lblEmpty);

            var emptyHint = new Label();
            emptyHint.SetValue(VisualElement.StyleProperty, Application.Current.Resources["NormalTitleStyle"]);
            emptyHint.SetValue(Label.FontFamilyProperty, Application.Current.Resources["ExtraBoldItalicFont"]);
            emptyHint.HorizontalOptions = LayoutOptions.Center;
            emptyHint.HorizontalTextAlignment = TextAlignment.Center;
            emptyHint.SetValue(Label.TextProperty, Translate("LightStudio_14"));
            emptyHint.SetDynamicResource(Label.TextColorProperty, "Secondary");
            emptyList.Children.Add(emptyHint);

            contentLayout.Children.Add(emptyList);
            pageLayout.Children.Add(contentLayout);
            Content = pageLayout;

            // The names that the view model looks up, as a XAML page registers them.
            Microsoft.Maui.Controls.Internals.INameScope names = new Microsoft.Maui.Controls.Internals.NameScope();
            Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, names);
            names.RegisterName("CustomNavigation", CustomNavigation);
            names.RegisterName("findTxt", findTxt);
            names.RegisterName("ItemsListView", ItemsListView);
            names.RegisterName("emptyList", emptyList);
            names.RegisterName("lblEmpty", lblEmpty);
        }

        static object Translate(string key)
        {
            // The extension is asked for its value with no service provider.
            return ((Microsoft.Maui.Controls.Xaml.IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }
    }
}
