/*
 * Shows a popup that asks for an accident type and hands the choice back through a task the opener
 * awaits. Each button's command resolves that task and pops the popup, and Cancel and a background
 * tap resolve it with None.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Mopups.Pages;
using Mopups.Services;

namespace Evvilio.Views;

public partial class SafetyCarRacePage : PopupPage
{
    /// <summary>
    /// Completed exactly once, by the first button pressed or a tap outside. The opener awaits PopupClosedTask to
    /// learn the choice.
    /// </summary>
    TaskCompletionSource<AccidentTypeEvent> _taskCompletionSource;
    public Task<AccidentTypeEvent> PopupClosedTask => _taskCompletionSource.Task;

    public SafetyCarRacePage()
    {
        InitializeComponent();
        _taskCompletionSource = new TaskCompletionSource<AccidentTypeEvent>();

        // Each button passes a fixed code that _EventCommand maps to a type: 0 is
        // VirtualSafetyCar, 1 is SafetyCar and 2 is RedFlag.
        btnVirtualSafetycar.Command = new Command(async () => await _EventCommand(0));
        btnSafetycar.Command = new Command(async () => await _EventCommand(1));
        btnRedFlag.Command = new Command(async () => await _EventCommand(2));
        btnCancel.Command = new Command(async () => await _CloseCommand());
    }

    private async Task _EventCommand(int eventType)
    {
        // Preset so that any code outside 0 to 2 falls back to VirtualSafetyCar.
        AccidentType a = AccidentType.VirtualSafetyCar;
        switch (eventType)
        {
            case 0:
                a = AccidentType.VirtualSafetyCar;
                break;
            case 1:
                a = AccidentType.SafetyCar;
                break;
            case 2:
                a = AccidentType.RedFlag;
                break;
        }
        // If the task is already completed, the method returns before popping, so a second press
        // does not pop again.
        if (!_taskCompletionSource.TrySetResult(new() { Type = a })) return;
        await MopupService.Instance.PopAsync();
    }

    protected override bool OnBackgroundClicked()
    {
        // Unlike the buttons, this path completes the task without calling PopAsync itself, and
        // its None is dropped if a choice was already made.
        _taskCompletionSource.TrySetResult(new() { Type = AccidentType.None });
        return true;
    }

    private async Task _CloseCommand()
    {
        AccidentType a = AccidentType.None;
        if (!_taskCompletionSource.TrySetResult(new() { Type = a })) return;
        await MopupService.Instance.PopAsync();
    }
}
