using Evvilio.ViewModels.Online;

namespace Evvilio.Views;

/// <summary>
/// The online mode's tutorial, shown modally the first time Online is chosen (OnlineTutorialViewModel).
/// </summary>
public partial class OnlineTutorialPage : ContentPage
{
    public OnlineTutorialPage()
    {
        InitializeComponent();
        BindingContext = new OnlineTutorialViewModel(this);
    }
}
