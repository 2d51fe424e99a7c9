// Stands in for Syncfusion.Maui.TabView: SfTabView, a strip of tab headers over the content of the selected tab, and SfTabItem.
// Here the strip is a row of Buttons (tapping one selects its tab) and every tab's content stays in the tree, only the selected one visible.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Syncfusion.Maui.TabView
{
    [ContentProperty(nameof(Items))]
    public class SfTabView : ContentView
    {
        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(double), typeof(SfTabView), 0.0,
                propertyChanged: (b, o, n) => ((SfTabView)b).ShowSelected(true));

        public static readonly BindableProperty TabBarBackgroundProperty =
            BindableProperty.Create(nameof(TabBarBackground), typeof(Brush), typeof(SfTabView));

        /// <summary>
        /// IndicatorBackground and TabWidthMode are only stored. No selection indicator is drawn
        /// and headers always take their own width, whereas Syncfusion's SfTabView draws the
        /// indicator in this brush and, in Default mode, shares the bar's width evenly among the
        /// headers.
        /// </summary>
        public static readonly BindableProperty IndicatorBackgroundProperty =
            BindableProperty.Create(nameof(IndicatorBackground), typeof(Brush), typeof(SfTabView));

        public static readonly BindableProperty TabWidthModeProperty =
            BindableProperty.Create(nameof(TabWidthMode), typeof(TabWidthMode), typeof(SfTabView), TabWidthMode.Default);

        public static readonly BindableProperty TabBarHeightProperty =
            BindableProperty.Create(nameof(TabBarHeight), typeof(double), typeof(SfTabView), 48.0);

        public static readonly BindableProperty TabHeaderPaddingProperty =
            BindableProperty.Create(nameof(TabHeaderPadding), typeof(Thickness), typeof(SfTabView), default(Thickness));

        private readonly HorizontalStackLayout headers = new HorizontalStackLayout();
        private readonly Grid pages = new Grid();

        /// <summary>
        /// The event arguments carry nothing here, so the new index is only in SelectedIndex,
        /// whereas Syncfusion's TabSelectionChangedEventArgs give the old and new index.
        /// </summary>
        public event EventHandler<TabSelectionChangedEventArgs> SelectionChanged;

        public SfTabView()
        {
            headers.SetBinding(BackgroundProperty, new Binding(nameof(TabBarBackground), source: this));
            headers.SetBinding(HeightRequestProperty, new Binding(nameof(TabBarHeight), source: this));
            headers.SetBinding(Microsoft.Maui.Controls.Layout.PaddingProperty, new Binding(nameof(TabHeaderPadding), source: this));
            var grid = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
            grid.Add(headers, 0, 0);
            grid.Add(pages, 0, 1);
            Content = grid;
            Items.CollectionChanged += OnItemsChanged;
        }

        public TabItemCollection Items { get; } = new TabItemCollection();

        public double SelectedIndex
        {
            get => (double)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public Brush TabBarBackground
        {
            get => (Brush)GetValue(TabBarBackgroundProperty);
            set => SetValue(TabBarBackgroundProperty, value);
        }

        public Brush IndicatorBackground
        {
            get => (Brush)GetValue(IndicatorBackgroundProperty);
            set => SetValue(IndicatorBackgroundProperty, value);
        }

        public TabWidthMode TabWidthMode
        {
            get => (TabWidthMode)GetValue(TabWidthModeProperty);
            set => SetValue(TabWidthModeProperty, value);
        }

        public double TabBarHeight
        {
            get => (double)GetValue(TabBarHeightProperty);
            set => SetValue(TabBarHeightProperty, value);
        }

        public Thickness TabHeaderPadding
        {
            get => (Thickness)GetValue(TabHeaderPaddingProperty);
            set => SetValue(TabHeaderPaddingProperty, value);
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            headers.Clear();
            pages.Clear();
            foreach (var item in Items)
            {
                var header = new Button();
                header.SetBinding(Button.TextProperty, new Binding(nameof(SfTabItem.Header), source: item));
                header.SetBinding(Button.TextColorProperty, new Binding(nameof(SfTabItem.TextColor), source: item));
                header.SetBinding(Button.FontFamilyProperty, new Binding(nameof(SfTabItem.FontFamily), source: item));
                header.SetBinding(IsVisibleProperty, new Binding(nameof(IsVisible), source: item));
                header.Clicked += (s, a) => SelectedIndex = Items.IndexOf(item);
                headers.Add(header);
                pages.Add(new ContentView { Content = item });
            }
            ShowSelected(false);
        }

        private void ShowSelected(bool changed)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                bool selected = i == (int)SelectedIndex;
                ((VisualElement)pages.Children[i]).IsVisible = selected;
                VisualStateManager.GoToState(Items[i], selected ? "Selected" : "Normal");
            }
            if (changed)
            {
                SelectionChanged?.Invoke(this, new TabSelectionChangedEventArgs());
            }
        }
    }

    public class SfTabItem : ContentView
    {
        public static readonly BindableProperty HeaderProperty =
            BindableProperty.Create(nameof(Header), typeof(string), typeof(SfTabItem));

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(SfTabItem), Colors.Black);

        public static readonly BindableProperty FontFamilyProperty =
            BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(SfTabItem));

        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public string FontFamily
        {
            get => (string)GetValue(FontFamilyProperty);
            set => SetValue(FontFamilyProperty, value);
        }
    }

    public class TabItemCollection : ObservableCollection<SfTabItem>
    {
    }

    public class TabSelectionChangedEventArgs : EventArgs
    {
    }

    public enum TabWidthMode
    {
        Default,
        SizeToContent
    }
}
