using Evvilio.Helper;
using Evvilio.Models.Database;
using Mopups.Pages;
using Mopups.Services;

namespace Evvilio.Views;

/// <summary>
/// A controller the unit linked and the app does not know yet (message "MANDO_CREATE"), or a
/// stored one to edit: its number and colour are stored as a MandoDB.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class NewMandoControlPage : PopupPage
{
    private TaskCompletionSource<bool> _taskCompletionSource = new TaskCompletionSource<bool>();
    public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

    private string guid;
    private bool edit;
    private string color;

    public NewMandoControlPage(string guid, bool edit = false, int number = 1)
    {
        InitializeComponent();
        this.guid = guid;
        this.edit = edit;
        txtNumber.Text = number.ToString();
    }

    async void Color_Clicked(object sender, EventArgs e)
    {
        var popup = new SelectColorControlPage();
        await MopupService.Instance.PushAsync(popup);
        color = await popup.PopupClosedTask;
        if (Color.TryParse(color, out var c))
            btnColor.BackgroundColor = c;
    }

    async void Save_Clicked(object sender, EventArgs e)
    {
        if (!int.TryParse(txtNumber.Text, out int number) || number < 1)
        {
            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("NewMandoPage_02"), false, true));
            return;
        }
        var controller = new MandoController();
        // Editing keeps the stored row; a new controller gets one.
        var mando = (edit ? await controller.GetByGUID(guid) : null) ?? new MandoDB { GUID = guid };
        mando.Number = number;
        mando.Color = color ?? mando.Color ?? "Black";
        await controller.Insert(mando);
        if (!_taskCompletionSource.TrySetResult(true))
            return;
        await MopupService.Instance.PopAsync();
    }
}
