/*
 * Generic base holds items in an ObservableCollection and raises a ListData property change on
 * each collection change, so bindings to the property itself refresh. The non-generic base adds
 * nothing to MasterViewModel.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Evvilio.ViewModels
{
    public abstract class BaseViewModel<X> : MasterViewModel 
    {

        private ObservableCollection<X> listData;
        public ObservableCollection<X> ListData { get => listData; set => SetProperty(ref listData, value); }

        public BaseViewModel()
        {
            ListData = new ObservableCollection<X>();
            // Only this collection is watched; a collection assigned later through ListData gets
            // no handler.
            ListData.CollectionChanged += ListData_CollectionChanged;
        }

        private void ListData_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ListData));

        }
    }

    /// <summary>
    /// Base of the view models that keep their own list.
    /// </summary>
    public abstract class BaseViewModel : MasterViewModel
    {
    }
}
