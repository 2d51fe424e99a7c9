/*
 * Builds a quick tour popup page, runs the base class setup after its layout loads, and pushes
 * itself onto the popup stack when launched.
 */
using System.Threading.Tasks;
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Helper;

namespace Evvilio.Views.QuickTourSteps
{
    public partial class TrainingQuickTourStep6PopUp
        : BaseQuickTourPage, IQuickTourLauncher
    {
        public TrainingQuickTourStep6PopUp()
        {
            InitializeComponent();

            FinalizeEnable();
        }


        /// <summary>
        /// Passing false shows the popup without animation.
        /// </summary>
        public Task LaunchAsync() => MopupService.Instance.PushAsync(this, false);
    }
}
