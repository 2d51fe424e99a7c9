using System;
using System.Collections.Generic;

namespace Evvilio.Models
{
    /// <summary>
    /// The result of one race as stored (JSON in RaceResultsDB.Data) and shown on RaceResultsPage.
    /// </summary>
    public class RaceStatistics
    {
        public long ID { get; set; }
        public DateTime Date { get; set; }
        public string GameMode { get; set; }
        public string Winner { get; set; }
        public double FastestLap { get; set; }
        public DateTime FastestLapFormatted => Utils.DateUtils.DateFromDouble(FastestLap);
        public List<DriverResult> Drivers { get; set; } = new();
        public List<RaceEvent> Events { get; set; } = new();
    }

    /// <summary>
    /// One driver's line in the results.
    /// </summary>
    public class DriverResult
    {
        public string Name { get; set; }
        public string CarName { get; set; }
        public double BestLap { get; set; }
        public DateTime BestLapFormatted => Utils.DateUtils.DateFromDouble(BestLap);
        public int Position { get; set; }
        public int Laps { get; set; }
    }
}
