/*
 * Popup page whose friend list is driven by a view model built from the parent page and this
 * popup, with refreshes delegated to it.
 */
using CommunityToolkit.Maui.Views;
using Mopups.Pages;
using Newtonsoft.Json.Linq;
using Evvilio.ViewModels.Online;
using Syncfusion.Maui.ListView;
using System;
using System.Threading.Tasks;

namespace Evvilio.Views;

public partial class FriendListPage : PopupPage
{
    FriendListViewModel viewModel;

    public FriendListPage(ContentPage Parent)
    {
        InitializeComponent();
        viewModel = new FriendListViewModel(Parent,this);
        this.BindingContext = viewModel;
    }

    public async Task UpdateFriendList()
    {
        // Awaiting lets callers know when the view model's refresh has finished.
        await viewModel.UpdateFriendList();
    }
}
