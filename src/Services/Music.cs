namespace Evvilio.Services
{
    /// <summary>
    /// The background music now playing, shown by the "now playing" toast.
    /// </summary>
    public static class Music
    {
        public static string Title { get; set; }
        public static string Name { get; set; }

        public static void Initialize()
        {
            Title = "";
            Name = "";
        }
    }
}
