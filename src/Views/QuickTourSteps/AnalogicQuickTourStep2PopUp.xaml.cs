/*
 * Defines a quick-tour popup page that launches by pushing itself onto the Mopups popup stack.
 */
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Helper;
using System.Threading.Tasks;

namespace Evvilio.Views.QuickTourSteps
{
    public partial class AnalogicQuickTourStep2PopUp : BaseQuickTourPage, IQuickTourLauncher
    {
        public AnalogicQuickTourStep2PopUp()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The false argument turns off the push animation.
        /// </summary>
        public Task LaunchAsync() => MopupService.Instance.PushAsync(this, false);
    }
}
