// Stands in for Syncfusion.Maui.ListView: SfListView, a list that shows its DataSource's sorted items with ItemTemplate, one row each.
// Here it is a ContentView over a VerticalStackLayout whose children are made from ItemTemplate for each of DataSource.DisplayItems.
namespace Syncfusion.Maui.ListView
{
    public class SfListView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(SfListView),
                propertyChanged: (b, o, n) => ((SfListView)b).DataSource.Source = (System.Collections.IEnumerable)n);

        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(SfListView),
                propertyChanged: (b, o, n) => BindableLayout.SetItemTemplate(((SfListView)b).rows, (DataTemplate)n));

        public static readonly BindableProperty ItemSizeProperty =
            BindableProperty.Create(nameof(ItemSize), typeof(double), typeof(SfListView), 40.0);

        public static readonly BindableProperty SelectionModeProperty =
            BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(SfListView), SelectionMode.Single);

        public static readonly BindableProperty DataSourceProperty =
            BindableProperty.Create(nameof(DataSource), typeof(Syncfusion.Maui.DataSource.DataSource), typeof(SfListView),
                defaultValueCreator: b => new Syncfusion.Maui.DataSource.DataSource(),
                propertyChanged: (b, o, n) =>
                {
                    ((Syncfusion.Maui.DataSource.DataSource)o).Source = null;
                    ((SfListView)b).ShowDataSource();
                });

        /// <summary>
        /// The list is a plain stack. Rows do not scroll, are not sized to ItemSize and cannot be
        /// selected whatever SelectionMode says, unlike Syncfusion's SfListView, which scrolls,
        /// gives each row ItemSize and selects rows on tap.
        /// </summary>
        private readonly VerticalStackLayout rows = new VerticalStackLayout();

        public SfListView()
        {
            Content = rows;
            ShowDataSource();
        }

        public System.Collections.IEnumerable ItemsSource
        {
            get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        public double ItemSize
        {
            get => (double)GetValue(ItemSizeProperty);
            set => SetValue(ItemSizeProperty, value);
        }

        public SelectionMode SelectionMode
        {
            get => (SelectionMode)GetValue(SelectionModeProperty);
            set => SetValue(SelectionModeProperty, value);
        }

        public Syncfusion.Maui.DataSource.DataSource DataSource
        {
            get => (Syncfusion.Maui.DataSource.DataSource)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        private void ShowDataSource()
        {
            DataSource.Source = ItemsSource;
            BindableLayout.SetItemsSource(rows, DataSource.DisplayItems);
        }
    }

    public enum SelectionMode
    {
        None,
        Single,
        Multiple
    }
}

namespace Syncfusion.Maui.ListView.Helpers
{
    internal static class NamespaceMarker
    {
    }
}
