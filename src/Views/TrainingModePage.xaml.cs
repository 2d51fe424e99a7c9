using Mopups.Pages;
using Mopups.Services;

namespace Evvilio.Views;

/// <summary>
/// The training popup that the free mode opens. No file says what it shows or
/// sends, so it only closes.
/// </summary>
public partial class TrainingModePage : PopupPage
{
    public TrainingModePage()
    {
        InitializeComponent();
    }

    void ButtonCancel_Clicked(object sender, EventArgs e)
    {
        MopupService.Instance.PopAsync(true);
    }
}
