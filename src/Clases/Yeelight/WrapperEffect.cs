using YeelightAPI;
using Device = YeelightAPI.Device;

namespace Evvilio.Clases.Yeelight
{
    public enum YeelightEffectEnum
    {
        Fixed,
        Breathe,
        Thunder,
        Blink,
        Identify
    }

    /// <summary>What a bulb plays: the effect, its colour ("#RRGGBB") and intensity (1-100).</summary>
    public class YeelightEffectConfiguration
    {
        public string Color { get; set; }
        public Device Device { get; set; }
        public YeelightEffectEnum Effect { get; set; }
        public int Intensity { get; set; }
    }

    /// <summary>Plays an effect configuration on a bulb: a still colour, or a colour flow.</summary>
    public class WrapperEffect
    {
        public async Task<bool> SetEffect(Device device, YeelightEffectConfiguration config)
        {
            // A bulb that cannot connect gets no commands, and the call returns false.
            if (!device.IsConnected && !await device.Connect())
                return false;
            await device.SetPower(true);
            // Identify flashes white whatever the light's own colour.
            Color color = config.Effect == YeelightEffectEnum.Identify || string.IsNullOrEmpty(config.Color) ? Colors.White : Color.FromArgb(config.Color);
            color.ToRgb(out byte r, out byte g, out byte b);
            // Intensity outside 1-100 is clamped: 0 plays at 1 and 150 plays at 100.
            int bright = Math.Clamp(config.Intensity, 1, 100);
            ColorFlow flow;
            switch (config.Effect)
            {
                case YeelightEffectEnum.Breathe:
                    // The last argument of each step is its length in milliseconds, so a breath
                    // fades in and out over 1.5 s each way.
                    flow = new ColorFlow { new(r, g, b, bright, 1500), new(r, g, b, 1, 1500) };
                    break;
                case YeelightEffectEnum.Thunder:
                    // Two white flashes around a step at a quarter of the intensity (intensity 50
                    // gives 12, never below 1). One round takes 2760 ms.
                    flow = new ColorFlow { new(255, 255, 255, 100, 80), new(r, g, b, Math.Max(1, bright / 4), 120), new(255, 255, 255, 100, 60), new(r, g, b, bright, 2500) };
                    break;
                case YeelightEffectEnum.Blink:
                    flow = new ColorFlow { new(r, g, b, bright, 400), new(r, g, b, 1, 400) };
                    break;
                case YeelightEffectEnum.Identify:
                    // Only Identify sets a count and an end action: it plays three times and then
                    // restores the bulb's state.
                    flow = new ColorFlow(3, ColorFlowEndAction.Restore) { new(r, g, b, 100, 300), new(r, g, b, 1, 300) };
                    break;
                default:
                    // The brightness is sent only when the colour command succeeded.
                    return await device.SetRGBColor(r, g, b) && await device.SetBrightness(bright);
            }
            return await device.StartColorFlow(flow);
        }

        public Task<bool> TurnOff(Device device) => device.SetPower(false);
    }
}
