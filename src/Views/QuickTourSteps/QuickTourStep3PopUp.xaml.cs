/*
 * Third quick-tour step shown as a popup, which enables moving to the next step immediately and
 * presents itself through the Mopups service.
 */
namespace Evvilio.Views.QuickTourSteps;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class QuickTourStep3PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    #region Constructor
    public QuickTourStep3PopUp()
    {
        InitializeComponent();
        NextEnable(); // this popup doesn't require action
    }
    #endregion
    // Implementació específica
    public Task LaunchAsync()
    {
        // Pushes this popup instance with animation turned off.
        return Mopups.Services.MopupService.Instance.PushAsync(this, false);
    }
}
