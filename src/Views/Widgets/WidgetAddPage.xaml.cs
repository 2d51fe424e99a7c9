/*
 * Popup that asks for a name and reports it through PopupClosedTask. OK completes the task with
 * the entered text, but does nothing while the text is empty or whitespace. Cancel completes the
 * task with null. Both buttons then pop the top popup, and TrySetResult keeps a second tap from
 * throwing.
 */
using Mopups.Pages;
using Mopups.Services;

namespace Evvilio.Views.Widgets;

/// <summary>
/// Asks the name of a new widget profile; null means the user cancelled.
/// </summary>
public partial class WidgetAddPage : PopupPage
{
    private readonly TaskCompletionSource<string> _taskCompletionSource = new();
    public Task<string> PopupClosedTask => _taskCompletionSource.Task;

    public WidgetAddPage(string name)
    {
        InitializeComponent();
        txtName.Text = name;
    }

    void ButtonOk_Clicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtName.Text))
            return;
        _taskCompletionSource.TrySetResult(txtName.Text);
        MopupService.Instance.PopAsync(true);
    }

    void ButtonCancel_Clicked(object sender, EventArgs e)
    {
        _taskCompletionSource.TrySetResult(null);
        MopupService.Instance.PopAsync(true);
    }
}
