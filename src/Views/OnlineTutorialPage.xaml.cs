using Evvilio.ViewModels.Online;

namespace Evvilio.Views;

/// <summary>
/// The online mode's tutorial, shown as a modal the first time that mode is chosen.
/// </summary>
public partial class OnlineTutorialPage : ContentPage
{
    public OnlineTutorialPage()
    {
        InitializeComponent();
        BindingContext = new OnlineTutorialViewModel(this);
    }
}
