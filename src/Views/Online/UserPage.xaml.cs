using Microsoft.Maui.Controls.Xaml;
using Evvilio.ViewModels.Online;

namespace Evvilio.Views.Online;

/// <summary>
/// The the UserPage.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class UserPage : ContentPage
{
	private UserProfileViewModel viewModel;

	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="USERID"> User identifier.</param>
	/// <param name="myProfile"> Boolean for variable that specifies ownership of user (default true).</param>
	public UserPage(string USERID, bool myProfile = true)
    {
		InitializeComponent();
		// Runs after InitializeComponent because the view model receives this page, whose named
		// elements only exist once the XAML has loaded.
		this.viewModel = new UserProfileViewModel(this, USERID, myProfile);
        // Loading starts before the binding context is assigned, so the bindings read whatever
        // values the view model holds at that moment.
        viewModel.LoadItemsCommand.Execute(null);
        BindingContext = viewModel;
    }
}
