using System;

namespace Evvilio.Clases.Yeelight
{
    /// <summary>
    /// Moments of the race and of the link that the smart lights can follow; raised as
    /// OnLightEvent(light, moment); the lights follow them from the first one raised.
    /// </summary>
    public static class YeelightEvents
    {
        public static Action<string, YeelightEventsEnum> OnLightEvent = Providers.YeelightProvider.PlayEvent;
    }

    public enum YeelightEventsEnum
    {
        OnRaceNotStarted,
        OnRedLight,
        OnGreenLight,
        OnFirstLap,
        OnWin,
        OnBox,
        OnBoxEmpty,
        OnSunnyWeather,
        OnCloudyWeather,
        OnRainWeather,
        OnConnected,
        OnApplicationClose,
        OnRaceFinished
    }
}
