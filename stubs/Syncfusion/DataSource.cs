// Stands in for Syncfusion.Maui.DataSource: DataSource, the sorted view of a list's items (SortDescriptors, Refresh, DisplayItems).
// SfListView gives it its ItemsSource; it follows the source's collection changes, and Refresh sorts again after items changed.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Syncfusion.Maui.DataSource
{
    /// <summary>
    /// Only sorting is kept. Syncfusion's DataSource also groups items by its GroupDescriptors and
    /// filters them with its Filter predicate, and this one has neither.
    /// </summary>
    public class DataSource
    {
        private readonly ObservableCollection<object> displayItems = new ObservableCollection<object>();
        private IEnumerable source;

        public DataSource()
        {
            DisplayItems = new ReadOnlyObservableCollection<object>(displayItems);
            SortDescriptors.CollectionChanged += (s, e) => Refresh();
        }

        public ObservableCollection<SortDescriptor> SortDescriptors { get; } = new ObservableCollection<SortDescriptor>();

        /// <summary>The source's items in the order shown.</summary>
        public ReadOnlyObservableCollection<object> DisplayItems { get; }

        internal IEnumerable Source
        {
            get => source;
            set
            {
                if (source is INotifyCollectionChanged oldSource)
                {
                    oldSource.CollectionChanged -= OnSourceChanged;
                }
                source = value;
                if (source is INotifyCollectionChanged newSource)
                {
                    newSource.CollectionChanged += OnSourceChanged;
                }
                Refresh();
            }
        }

        public void Refresh()
        {
            IEnumerable<object> items = source?.Cast<object>().ToList() ?? new List<object>();
            IOrderedEnumerable<object> sorted = null;
            foreach (var descriptor in SortDescriptors)
            {
                Func<object, object> key = item => item?.GetType().GetProperty(descriptor.PropertyName)?.GetValue(item);
                bool descending = descriptor.Direction == ListSortDirection.Descending;
                sorted = sorted == null
                    ? (descending ? items.OrderByDescending(key, Comparer<object>.Default) : items.OrderBy(key, Comparer<object>.Default))
                    : (descending ? sorted.ThenByDescending(key, Comparer<object>.Default) : sorted.ThenBy(key, Comparer<object>.Default));
            }

            displayItems.Clear();
            foreach (var item in (IEnumerable<object>)sorted ?? items)
            {
                displayItems.Add(item);
            }
        }

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Refresh();
        }
    }

    public class SortDescriptor
    {
        public string PropertyName { get; set; }

        public ListSortDirection Direction { get; set; }
    }

    public enum ListSortDirection
    {
        Ascending,
        Descending
    }
}

namespace Syncfusion.Maui.DataSource.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
