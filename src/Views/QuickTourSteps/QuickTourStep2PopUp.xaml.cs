/*
 * Quick-tour step page that, when launched, displays itself as a popup over the current content.
 */
namespace Evvilio.Views.QuickTourSteps
{
    public partial class QuickTourStep2PopUp : BaseQuickTourPage, IQuickTourLauncher
    {
        public QuickTourStep2PopUp()
        {
            InitializeComponent();
            NextEnable();
        }

        public Task LaunchAsync()
        {
            // Passing false shows the popup without the push animation.
            return Mopups.Services.MopupService.Instance.PushAsync(this, false);
        }
    }
}
