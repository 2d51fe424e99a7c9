/*
 * Describes a lap as a name, time, line, position and fuel and tyre levels, each paired with a
 * Show counterpart.
 */
namespace Evvilio.Models
{
    public class NewLap
    {
        public string Name { get; set; }
        public double Time { get; set; }
        public string Line { get; set; }
        public float FuelLevel { get; set; }
        public float FuelLevelShow { get; set; }
        public float TyreLevel { get; set; }
        public float TyreLevelShow { get; set; }
        public int Position { get; set; }

        public NewLap ()
        {
        }
    }
}
