namespace Evvilio.Models
{
    public enum raceEventType
    {
        Winner,
        VSC,
        EndVSC,
        Sun,
        Rain,
        FastestLap,
        RedFlag,
        EndRedFlag,
        Penalty,
        DQF,
        Leader
    }

    /// <summary>
    /// Tyre compounds in the order of their codes 0-4 (GetTyre).
    /// </summary>
    public enum enumTyre
    {
        ExtraBlando,
        Blando,
        Intermedio,
        Duro,
        Wet
    }

    /// <summary>
    /// A tyre chosen for a car: IP names the car, Value the compound code.
    /// </summary>
    public class Tyre
    {
        public string IP { get; set; }
        public int Value { get; set; }
        // The tuning page's choice: the compound's picture and its description.
        public string Image { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Lap sounds of a car; the first (0) is the one that plays no lap sound.
    /// </summary>
    public enum SCarsVoice
    {
        ALONSO
    }
}
