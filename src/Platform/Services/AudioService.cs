using Evvilio.Services;

namespace Evvilio.Platform.Services
{
    /// <summary>
    /// The phone's sound: one background music loop at a volume, and short sounds played over it.
    /// No speaker here, so it prints what it plays.
    /// </summary>
    public static class AudioService
    {
        public static float Volume { get; private set; }

        public static void Initialize()
        {
            Volume = 1f;
            Music.Initialize();
        }

        public static void SetVolume(float volume)
        {
            Volume = volume;
            Console.WriteLine($"[audio] music volume {volume:0.##}");
        }

        public static void ChangeBackgroundMusic(string name, float volume)
        {
            Music.Name = name;
            Music.Title = name;
            Volume = volume;
            Console.WriteLine($"[audio] music {name} at volume {volume:0.##}");
        }

        public static void PlayAudioFile(string name)
        {
            Console.WriteLine($"[audio] play {name}");
        }
    }
}
