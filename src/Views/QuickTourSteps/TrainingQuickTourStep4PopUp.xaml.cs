/*
 * A quick-tour popup page that enables its next control when built and shows itself through the
 * Mopups popup stack when launched.
 */
using Mopups.Pages;
using Mopups.Services;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Evvilio.Helper;

namespace Evvilio.Views.QuickTourSteps;

public partial class TrainingQuickTourStep4PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public TrainingQuickTourStep4PopUp()
    {
        InitializeComponent();
        NextEnable();
    }

    public Task LaunchAsync()
    {
        // Pushes this same instance without animation, returning the push task for the caller to
        // await.
        return MopupService.Instance.PushAsync(this, false);
    }
}
