/*
 * Sets up the image editor screen: the constructor builds a view model from this page, its parent
 * page and the image, starts that model's item load, then binds the page to it.
 */
namespace Evvilio.Views
{
	[global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
	public partial class ImageEditorPage : global::Microsoft.Maui.Controls.ContentPage
	{
		global::Evvilio.ViewModels.ImageEditorViewModel viewModel;

		public ImageEditorPage(global::Microsoft.Maui.Controls.ContentPage parent, global::Microsoft.Maui.Controls.ImageSource image)
		{
			// Runs first so the controls declared in XAML exist before the view model is handed
			// this page.
			InitializeComponent();
			viewModel = new global::Evvilio.ViewModels.ImageEditorViewModel(this, parent, image);
			viewModel.LoadItemsCommand.Execute(null);
			BindingContext = viewModel;
		}
	}
}
