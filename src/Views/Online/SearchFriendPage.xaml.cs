/*
 * Page that hands itself to its view model, starts item loading, then binds to that view model.
 */
using Evvilio.ViewModels.Online;

namespace Evvilio.Views.Online;


public partial class SearchFriendPage : ContentPage
{
    private SearchFriendViewModel viewModel;
    public EventHandler<bool> OnResultHandler;

    public SearchFriendPage()
	{
        InitializeComponent();
        viewModel = new SearchFriendViewModel(this);
        // The command gets null as its parameter.
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
