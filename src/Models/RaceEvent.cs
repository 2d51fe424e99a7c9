/*
 * Records a timestamped race event for a driver and maps its type to a localized text. Formatted
 * is recomputed on every read through ResourceManagerHelper.GetTranslation with one fixed key per
 * type, and any type outside the eleven listed arms yields an empty string.
 */
using System;

namespace Evvilio.Models
{
    public class RaceEvent
    {
        public DateTime Date { get; set; }
        public raceEventType Type { get; set; }

        /// <summary>
        /// Keys do not follow the arm order, for example VSC uses RaceResults_5 while Winner uses
        /// RaceResults_11; a new event type needs its own arm here or it displays blank.
        /// </summary>
        public string Formatted => Type switch
        {

            raceEventType.Winner => Helper.ResourceManagerHelper.GetTranslation("RaceResults_11"),
            raceEventType.VSC => Helper.ResourceManagerHelper.GetTranslation("RaceResults_5"),
            raceEventType.EndVSC => Helper.ResourceManagerHelper.GetTranslation("RaceResults_6"),
            raceEventType.Sun => Helper.ResourceManagerHelper.GetTranslation("RaceResults_9"),
            raceEventType.Rain => Helper.ResourceManagerHelper.GetTranslation("RaceResults_10"),
            raceEventType.FastestLap => Helper.ResourceManagerHelper.GetTranslation("RaceResults_12"),
            raceEventType.RedFlag => Helper.ResourceManagerHelper.GetTranslation("RaceResults_7"),
            raceEventType.EndRedFlag => Helper.ResourceManagerHelper.GetTranslation("RaceResults_8"),
            raceEventType.Penalty => Helper.ResourceManagerHelper.GetTranslation("RaceResults_14"),
            raceEventType.DQF => Helper.ResourceManagerHelper.GetTranslation("RaceResults_13"),
            raceEventType.Leader => Helper.ResourceManagerHelper.GetTranslation("RaceResults_19"),
            _ => string.Empty,
        };

        public string Driver { get; set; }

    }
}
