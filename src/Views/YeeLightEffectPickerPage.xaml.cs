/*
 * A popup lets the user pick a colour, effect and intensity for a Yeelight event, and sends each
 * colour or effect change to the lamp through WrapperEffect as a live preview. Changes are written
 * straight into the configuration object the caller passed in. The caller awaits PopupClosedTask,
 * which completes with that same object once the confirm button is pressed.
 */
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Clases.Yeelight;
using System.Threading.Tasks;

namespace Evvilio.Views;

public partial class YeeLightEffectPickerPage : PopupPage
{
    private readonly TaskCompletionSource<YeelightEffectConfiguration> _taskCompletionSource;
    public Task<YeelightEffectConfiguration> PopupClosedTask => _taskCompletionSource.Task;
    YeelightEffectConfiguration Config;
    YeelightEventsEnum EventName;

    public YeeLightEffectPickerPage(YeelightEffectConfiguration config, YeelightEventsEnum eventName)
    {
        InitializeComponent();
        _taskCompletionSource = new TaskCompletionSource<YeelightEffectConfiguration>();
        Config = config;
        EventName = eventName;

        DisplayInfo mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
        var deviceHeigth = mainDisplayInfo.Height;
        // Converts pixel height to device-independent units and subtracts 140. For example, 2400
        // px at density 3 gives 800 - 140 = 660.
        ColorWheel.HeightRequest = deviceHeigth / mainDisplayInfo.Density - (50 + 90);

        // The light's own colour, intensity and effect, as stored or as the caller set them.
        ColorWheel.PickedColor = Color.FromArgb(Config.Color);
        IntensitySlider.RangeEnd = Config.Intensity;
        ColorWheel.PickedColorChanged += ColorWheel_SelectedColorChanged;
        pickerEffect.SelectedIndexChanged += PickerEffect_SelectedIndexChanged;
        // Set after subscribing so the handler fires and the lamp previews the effect at once.
        pickerEffect.SelectedIndex = pickerEffect.Items.IndexOf(Config.Effect.ToString());
    }

    private void PickerEffect_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Reads the selected item's text as a YeelightEffectEnum member name. Enum.Parse throws if
        // the text is not such a name.
        Config.Effect = (YeelightEffectEnum)Enum.Parse(typeof(YeelightEffectEnum), pickerEffect.SelectedItem.ToString()!);
        new WrapperEffect().SetEffect(Config.Device!, Config);
    }

    private void ColorWheel_SelectedColorChanged(object? sender, ColorPicker.Maui.PickedColorChangedEventArgs e)
    {
        var color = (e.NewPickedColorValue as Microsoft.Maui.Graphics.Color)!;
        Config.Color = color.ToHex();
        new WrapperEffect().SetEffect(Config.Device!, Config);
    }

    private void Button_SelectedColor(object? sender, EventArgs e)
    {
        Config.Intensity = (int)IntensitySlider.RangeEnd;
        // A repeated tap finds the task already completed and returns before the lamp is touched
        // or the popup is popped again.
        if (!_taskCompletionSource.TrySetResult(Config))
            return;

        // For every event except race finished and race not started, the previewing lamp is
        // switched off before closing.
        if (EventName != YeelightEventsEnum.OnRaceFinished && EventName != YeelightEventsEnum.OnRaceNotStarted)
        {
            var wrapper = new WrapperEffect();
            wrapper.TurnOff(Config.Device!);
        }

        MopupService.Instance.PopAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the hardware back press, so this path does not dismiss the popup
        // or complete the task.
        return true;
    }
}
