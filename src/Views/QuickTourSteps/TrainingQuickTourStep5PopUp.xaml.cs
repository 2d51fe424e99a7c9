/*
 * A quick-tour popup page that calls NextEnable once its XAML is loaded and shows itself on the
 * Mopups popup stack when launched.
 */
using Mopups.Pages;
using Mopups.Services;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Evvilio.Views.QuickTourSteps
{
    public partial class TrainingQuickTourStep5PopUp : BaseQuickTourPage, IQuickTourLauncher
    {
        public TrainingQuickTourStep5PopUp()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so any XAML-defined controls it touches already
            // exist.
            NextEnable();
        }

        public Task LaunchAsync()
        {
            // Passing false pushes the popup without animation.
            return MopupService.Instance.PushAsync(this, false);
        }
    }
}
