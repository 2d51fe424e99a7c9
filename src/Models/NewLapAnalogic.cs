/*
 * Lap record where both the line and the time are strings.
 */
namespace Evvilio.Models
{
    public class NewLapAnalogic
    {
        public string Line { get; set; }
        public string Time { get; set; }
    }
}
