/*
 * A quick tour popup page that opens itself through the Mopups popup service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Services;
using System.Threading.Tasks;

namespace Evvilio.Views.QuickTourSteps;

public partial class QuickTourStep6PopUp : BaseQuickTourPage, IQuickTourLauncher
{
    public QuickTourStep6PopUp()
    {
        InitializeComponent();
        NextEnable();


    }

    /// <summary>
    /// Passing false pushes this popup without animation; awaiting the task waits for the push to
    /// finish.
    /// </summary>
    public Task LaunchAsync() => MopupService.Instance.PushAsync(this, false);

}
