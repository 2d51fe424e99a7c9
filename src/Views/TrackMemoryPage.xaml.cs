using Evvilio.ViewModels;
using Mopups.Pages;

namespace Evvilio.Views;

public partial class TrackMemoryPage : PopupPage
{
    public TrackMemoryPage()
    {
        // Named elements such as btnReset and frameRoot stay null until this runs.
        InitializeComponent();
        // The cells take the app's styles and fonts through this page's Resources.
        Resources.MergedDictionaries.Add(Application.Current.Resources);
        ItemsListViewLimit.ItemTemplate = new DataTemplate(LoadDataTemplate);
        var viewModel = new TrackMemoryViewModel(this);
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
