/*
 * Shows the first training quick-tour step as a popup, which pushes itself onto the shared popup
 * stack when launched.
 */
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Controls;

namespace Evvilio.Views.QuickTourSteps
{
    public partial class TrainingQuickTourStep1PopUp : BaseQuickTourPage, IQuickTourLauncher
    {
        public TrainingQuickTourStep1PopUp()
        {
            InitializeComponent();
            NextEnable();
        }

        /// <summary>
        /// The false argument pushes without animation.
        /// </summary>
        public Task LaunchAsync() => MopupService.Instance.PushAsync(this, false);
    }

}
