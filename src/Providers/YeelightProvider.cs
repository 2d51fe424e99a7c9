using Evvilio.Clases.Yeelight;
using Evvilio.Models.Database;
using YeelightAPI;
using Device = YeelightAPI.Device;

namespace Evvilio.Providers;

/// <summary>
/// The bulbs found on the network, the same objects from scan to scan (a rename changes the one in
/// the list); and the lights following the app: each YeelightEvents.OnLightEvent plays, on the bulbs
/// found, the effects stored for that event (on every light, or on the one named).
/// </summary>
public static class YeelightProvider
{
    static readonly List<Device> devices = new();

    static YeelightProvider() => YeelightEvents.OnLightEvent += PlayEvent;

    public static async Task DiscoverDevice()
    {
        foreach (Device found in await DeviceLocator.DiscoverAsync())
            lock (devices)
                if (!devices.Any(d => d.Id == found.Id))
                    devices.Add(found);
    }

    public static IEnumerable<Device> GetDeviceList()
    {
        lock (devices)
            return devices.ToList();
    }

    static async void PlayEvent(string light, YeelightEventsEnum trigger)
    {
        try
        {
            foreach (YeelightDB row in await new YeelightController().FindEffectByTrigger(trigger.ToString()))
            {
                Device device = GetDeviceList().FirstOrDefault(d => d.Id == row.InternalID);
                if (device != null && (string.IsNullOrEmpty(light) || light == row.InternalID))
                    await new WrapperEffect().SetEffect(device, new YeelightEffectConfiguration
                    {
                        Color = row.Color,
                        Device = device,
                        Effect = Enum.Parse<YeelightEffectEnum>(row.Effect),
                        Intensity = row.Intensity
                    });
            }
        }
        catch (Exception)
        {
        }
    }
}
