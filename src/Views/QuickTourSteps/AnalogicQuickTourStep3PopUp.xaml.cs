/*
 * Builds a quick-tour popup from its XAML and shows it through the Mopups popup stack when
 * launched.
 */
using Microsoft.Maui.Controls;
using Evvilio.Controls;
using Evvilio.Views.QuickTourSteps;

namespace Evvilio.Views.QuickTourSteps;

public partial class AnalogicQuickTourStep3PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public AnalogicQuickTourStep3PopUp()
    {
        InitializeComponent();
    }
    public async Task LaunchAsync()
    {
        // The false argument shows the popup without animation.
        await Mopups.Services.MopupService.Instance.PushAsync(this, false);
    }
}
