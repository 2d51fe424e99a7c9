namespace Evvilio.Models
{
    /// <summary>
    /// Settings of one race: the mode and what is simulated in it. Stored as JSON in RaceConfigDB
    /// and sent with "CHANGE_GAMEMODE".
    /// </summary>
    public class RaceConfig
    {
        public Race.RaceMode RaceMode { get; set; }
        public int Laps { get; set; } = 10;
        public int Minutes { get; set; }
        public bool Free { get; set; }
        public bool isSpecial { get; set; }
        public bool isPursuit { get; set; }
        public bool Junior { get; set; }
        public int JuniorSpeed { get; set; }
        public bool Gasoil { get; set; }
        public int GasoilQuantity { get; set; }
        public bool Weight { get; set; }
        public bool Tyres { get; set; }
        public int TyresQuantity { get; set; }
        public bool Drs { get; set; }
        public bool Spoiler { get; set; }
        public bool Lights { get; set; }
        public bool Weather { get; set; }
        public int RainProbability { get; set; }
        public bool SafetyCar { get; set; }
        public int SafetyDQF { get; set; }
        public bool IACross { get; set; }
        public bool YellowFlag { get; set; }
        public bool Simulation { get; set; }
        public bool Penalty { get; set; }
        public int PhantomStartingLaps { get; set; }
        public int PhantomReduceSpeedLaps { get; set; }
        public bool PerseguidoresReady { get; set; }

        /// <summary>
        /// Taken from the app settings (ConfigDB.VSC): 0 slows the cars under VSC, otherwise they stop.
        /// </summary>
        public int VSCSettings { get; set; }
        public int TyreChangeSeconds { get; set; }
    }
}
