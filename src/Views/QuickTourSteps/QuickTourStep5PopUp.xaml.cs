/*
 * Quick-tour popup page that builds its XAML layout, calls the base NextEnable, and shows itself
 * by pushing onto the Mopups popup stack.
 */
using Mopups.Pages;
using Mopups.Services;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Evvilio.Resources;
using Evvilio.Clases;

namespace Evvilio.Views.QuickTourSteps
{
    public partial class QuickTourStep5PopUp : BaseQuickTourPage, IQuickTourLauncher
    {
        public QuickTourStep5PopUp() : base()
        {
            InitializeComponent();
            NextEnable();
        }

        public Task LaunchAsync()
        {
            // Pushes without animation; callers can await the returned task.
            return MopupService.Instance.PushAsync(this, false);
        }
    }
}
