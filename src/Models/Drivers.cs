using System;
using System.Collections.Generic;

using Microsoft.Maui.Controls;

using Evvilio.Models.Database;
using Evvilio.ViewModels;

namespace Evvilio.Models
{
    /// <summary>
    /// One driver on the race grid with the car, the laps, times, pit, fuel, tyre and penalty state
    /// of the current race. What the race screen shows notifies; the car state it only keeps does not.
    /// </summary>
    public class Drivers : MasterViewModel
    {
        public long ID { get; set; }

        private string name;
        public string Name { get => name; set => SetProperty(ref name, value, propertyString()); }

        public string Alias { get; set; }

        private int dorsal;
        public int Dorsal { get => dorsal; set => SetProperty(ref dorsal, value, propertyString()); }

        private string color;
        public string Color { get => color; set => SetProperty(ref color, value, propertyString()); }

        private string bordercolor;
        public string BorderColor { get => bordercolor; set => SetProperty(ref bordercolor, value, propertyString()); }

        public bool Invitado { get; set; }
        public bool App { get; set; }
        public string AppID { get; set; }
        public bool IsOnline { get; set; }
        public bool Junior { get; set; }
        public int JuniorSpeed { get; set; }
        public bool JuniorBox { get; set; }
        public bool JuniorPenalty { get; set; }
        public int Sound { get; set; }
        public bool DriverRaceScreen { get; set; }
        public bool DriverImageSetting { get; set; }

        // Car link: carid is the car's id in the control unit's messages, IP the id of the automatic
        // safety-car and tyre events.
        public string carid { get; set; }
        public string IP { get; set; }
        public Car SelectedCar { get; set; }
        public PhantomDB SelectedPhantom { get; set; }
        public bool Phantom { get; set; }
        public bool PhantomSafetyCar { get; set; }
        public GeneralStatus GeneralStatus { get; set; }
        public bool Lights { get; set; }

        private int laps;
        public int Laps { get => laps; set => SetProperty(ref laps, value, propertyString()); }

        private string lapsshow = "0";
        public string LapsShow { get => lapsshow; set => SetProperty(ref lapsshow, value, propertyString()); }

        public List<Lap> LapsTime { get; set; } = new();

        /// <summary>
        /// Cumulative time of the car's last crossing; 0 means no reference crossing yet.
        /// </summary>
        public double LastLap { get; set; }

        private double lastlapshow;
        public double LastLapShow { get => lastlapshow; set => SetProperty(ref lastlapshow, value, propertyString()); }

        private DateTime lastlapshowformatted;
        public DateTime LastLapShowFormatted { get => lastlapshowformatted; set => SetProperty(ref lastlapshowformatted, value, propertyString()); }

        public double AllLapsTimes { get; set; }

        private double bestlap;
        public double BestLap { get => bestlap; set => SetProperty(ref bestlap, value, propertyString()); }

        private DateTime bestlapshowformatted;
        public DateTime BestLapShowFormatted { get => bestlapshowformatted; set => SetProperty(ref bestlapshowformatted, value, propertyString()); }

        private DateTime fastestlapshowformatted;
        public DateTime FastestLapShowFormatted { get => fastestlapshowformatted; set => SetProperty(ref fastestlapshowformatted, value, propertyString()); }

        private bool hasfastestlap;
        public bool HasFastestLap { get => hasfastestlap; set => SetProperty(ref hasfastestlap, value, propertyString()); }

        private double speed;
        public double Speed { get => speed; set => SetProperty(ref speed, value, propertyString()); }

        private int index;
        public int Index { get => index; set => SetProperty(ref index, value, propertyString()); }

        /// <summary>
        /// UTC ticks of the last counted crossing: with equal laps the earlier one ranks ahead.
        /// </summary>
        public long lastlapTimeSpan { get; set; }

        private bool winner;
        public bool Winner { get => winner; set => SetProperty(ref winner, value, propertyString()); }

        public bool Active { get; set; }
        public bool IsThief { get; set; }

        private string message;
        public string Message { get => message; set => SetProperty(ref message, value, propertyString()); }

        private string messagesf;
        public string MessageSF { get => messagesf; set => SetProperty(ref messagesf, value, propertyString()); }

        // Pit and penalties
        private bool box;
        public bool Box { get => box; set => SetProperty(ref box, value, propertyString()); }

        private double timepitshow;
        public double TimePitShow { get => timepitshow; set => SetProperty(ref timepitshow, value, propertyString()); }

        public int TimeInPit { get; set; }
        public bool PitPrepared { get; set; }

        private int stops;
        public int Stops { get => stops; set => SetProperty(ref stops, value, propertyString()); }

        private bool pitboxspeedpenalty;
        public bool PitBoxSpeedPenalty { get => pitboxspeedpenalty; set => SetProperty(ref pitboxspeedpenalty, value, propertyString()); }

        /// <summary>
        /// Laps run with an unserved drive-through; -1 when none is running.
        /// </summary>
        public int PitBoxSpeedLaps { get; set; } = -1;
        public bool PitBoxSpeedPenaltyWaiting { get; set; }
        public bool PitLapPenalty { get; set; }

        private bool descalificado;
        public bool Descalificado { get => descalificado; set => SetProperty(ref descalificado, value, propertyString()); }

        public int SafetyCarCalls { get; set; }
        public int LapsSafetyCar { get; set; }

        // Fuel, as a 0-1 fraction; the Show values are percentages.
        public decimal GasoilQuantity { get; set; } = 1;

        private decimal gasoilshow = 100;
        public decimal GasoilShow { get => gasoilshow; set => SetProperty(ref gasoilshow, value, propertyString()); }

        public decimal gasoilDecrease { get; set; }
        public decimal GasoilLaps { get; set; }
        public int GasoilType { get; set; }
        public bool GasEmpty { get; set; }

        // Tyres, as a 0-1 fraction; the Show values are percentages.
        public decimal TyreQuantity { get; set; } = 1;

        private decimal tyreshow = 100;
        public decimal TyreShow { get => tyreshow; set => SetProperty(ref tyreshow, value, propertyString()); }

        public double TyreLaps { get; set; }
        public TyreType TyreType { get; set; }
        public bool TyrePit { get; set; }
        public bool TyreChanged { get; set; }
        public int TyreChanges { get; set; }

        public bool pinchazo;
        public bool Pinchazo { get => pinchazo; set => SetProperty(ref pinchazo, value, propertyString()); }

        private ImageSource currenttyreshow;
        public ImageSource CurrentTyreShow { get => currenttyreshow; set => SetProperty(ref currenttyreshow, value, propertyString()); }

        public string weatherTyre { get; set; }
        public int weatherTyreInt { get; set; }

        // Power and brake sent to the car (REDU / FRENO) and the last values sent.
        public int currentSpeed { get; set; }
        public int currentFreno { get; set; }
        public int speedPenalty { get; set; }
        public int frenoPenalty { get; set; }
        public int lastSpeed { get; set; }
        public int lastFreno { get; set; }
        public int SpoilerSelected { get; set; }

        // Formula E boost
        public bool IsBoostActive { get; set; }
        public int NumberOfTimesBoostActivated { get; set; }
        public DateTime CurrentTimeBoost { get; set; }
    }

    /// <summary>
    /// What was last written to a car over the link, so that a setting is sent only when it changes.
    /// </summary>
    public class GeneralStatus
    {
        public bool Training { get; set; }
        public bool NoFuel { get; set; }
        public bool Stopped { get; set; }
        public bool LightsOn { get; set; }
        public int Power { get; set; }
        public int Brake { get; set; }
    }
}
