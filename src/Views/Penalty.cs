/*
 * Penalty rows stored through SQLite, each keyed by an auto-incremented ID and tagged with a kind.
 */
using System;
using SQLite;

namespace Evvilio.Views
{
    public class Penalty
    {
        [PrimaryKey, AutoIncrement]
        public long ID { get; set; }
        public PenaltyType Type { get; set; }

    }

    public enum PenaltyType
    {
        DriveThrough,
        Lap,
        DQF
    }
}
