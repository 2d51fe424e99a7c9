/*
 * Holds one lap's data; TimeShow recomputes a DateTime from the numeric Time each time it is read.
 */
using System;

namespace Evvilio.Models
{
    public class Lap
    {
        public int Index { get; set; }
        public double Time { get; set; }
        public DateTime TimeShow => Utils.DateUtils.DateFromDouble(Time);
        public bool Box { get; set; }   
        public bool Penalty { get; set; } = false;  
        public double Speed { get; set; }   
    }
}
