/*
 * A quick tour step page that can show itself as a Mopups popup.
 */
using Evvilio.Controls;

namespace Evvilio.Views.QuickTourSteps;

public partial class AnalogicQuickTourStep4PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public AnalogicQuickTourStep4PopUp()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Pushes this same instance with animation turned off; the returned task finishes when the
    /// push does.
    /// </summary>
    public Task LaunchAsync() => Mopups.Services.MopupService.Instance.PushAsync(this, false);
}
