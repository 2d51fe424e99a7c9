using Evvilio.Clases.Yeelight;
using Evvilio.Models.Database;
using YeelightAPI;
using Device = YeelightAPI.Device;

namespace Evvilio.Providers;

/// <summary>
/// The bulbs found on the network, the same objects from scan to scan (a rename changes the one in
/// the list); and the lights following the app: each YeelightEvents.OnLightEvent plays, on the bulbs
/// found, the effects stored for that event (on every light, or on the one named).
/// YeelightEvents.OnLightEvent starts with PlayEvent.
/// </summary>
public static class YeelightProvider
{
    static readonly List<Device> devices = new();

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

    public static async void PlayEvent(string light, YeelightEventsEnum trigger)
    {
        try
        {
            var rows = await new YeelightController().FindEffectByTrigger(trigger.ToString());
            if (rows.Any(row => !GetDeviceList().Any(d => d.Id == row.InternalID)))
                await DiscoverDevice(); // a stored light not found since the start
            foreach (YeelightDB row in rows)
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
