/*
 * Quick-tour step popup that shows itself by pushing onto the Mopups popup stack.
 */
using System.Threading.Tasks;
using Mopups.Services;

namespace Evvilio.Views.QuickTourSteps
{
    public partial class TrainingQuickTourStep3PopUp : BaseQuickTourPage, IQuickTourLauncher
    {
        public TrainingQuickTourStep3PopUp()
        {
            InitializeComponent();
            NextEnable();
        }

        public Task LaunchAsync()
        {
            // The false argument pushes the popup without animation.
            return MopupService.Instance.PushAsync(this, false);
        }
    }
}
