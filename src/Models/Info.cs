namespace Evvilio.Models
{
    /// <summary>One line of the Bluetooth log shown on the settings page.</summary>
    public class Info
    {
        public string msg { get; set; }
    }
}
