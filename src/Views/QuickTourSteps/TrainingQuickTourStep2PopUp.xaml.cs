/*
 * Second training quick-tour step, shown as a Mopups popup with its next action enabled from
 * construction.
 */
using System.Threading.Tasks;
using Mopups.Pages;
using Mopups.Services;

namespace Evvilio.Views.QuickTourSteps
{
    public partial class TrainingQuickTourStep2PopUp : BaseQuickTourPage, IQuickTourLauncher
    {
        public TrainingQuickTourStep2PopUp()
        {
            InitializeComponent();
            NextEnable();
        }

        public Task LaunchAsync()
        {
            // False pushes the popup without animation.
            return MopupService.Instance.PushAsync((PopupPage)this, false);
        }
    }
}
