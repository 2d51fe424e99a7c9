/*
 * Holds a single settable AccidentType value, whose enum lists four levels starting with None.
 */
using System;
using System.Timers;

namespace Evvilio.Views
{
    public class AccidentTypeEvent
    {
        public AccidentType Type { get; set; }
    }

    public enum AccidentType
    {
        /// <summary>
        /// None is 0, the default, so a new AccidentTypeEvent starts with Type None.
        /// </summary>
        None,
        VirtualSafetyCar,
        SafetyCar,
        RedFlag
    }
}
