/*
 * Holds the state of one race for binding: game mode, timer, weather and its display text, flags
 * for connection, safety car, red flag, special and analog modes, a dismissible message,
 * fastest-lap values, and the drivers and events lists. Fifteen properties route writes through
 * the base class's SetProperty, while Drivers, Events, FastestLap, Laps and CurrentWeather are
 * plain auto-properties. Several backing fields are public, so writing them directly skips
 * SetProperty. Clone returns a shallow copy, so the original and the copy share the same Drivers
 * and Events lists.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Evvilio.ViewModels;
using Evvilio;

namespace Evvilio.Models
{
    public class Race : MasterViewModel, ICloneable
    {

        //Clase que almacena los datos de cada carrera
        public enum RaceMode
        {
            /// <summary>
            /// Members number from 0 in declaration order, so Laps is 0 and Ice is 13; inserting
            /// one mid-list renumbers every later member, which changes any value kept as an int,
            /// the form Newtonsoft.Json writes enums in by default.
            /// </summary>
            Laps,
            Time,
            Free,
            Quick,
            LapAttack,
            Pursuit,
            Classic,
            Maddness,
            Online,
            FormulaE,
            Training,
            Hunting, 
            Classification,
            Ice
            
        }

        public enum Weather
        {
            Soleado,
            LLuvia
        }
       
        /// <summary>
        /// Returns object to fit ICloneable, so callers cast the result back to Race.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public string gameMode;
        public string GameMode
        {
            get => gameMode;
            set => SetProperty(ref gameMode, value, propertyString());
        }

        public DateTime raceTimer = DateTime.MinValue;
        public DateTime RaceTimer
        {
            get => raceTimer;
            set => SetProperty(ref raceTimer, value, propertyString());
        }
        public bool emptyList = true;
        public bool EmptyList
        {
            get => emptyList;
            set => SetProperty(ref emptyList, value, propertyString());
        }

        public bool connected = true;
        public bool Connected
        {
            get => connected;
            set => SetProperty(ref connected, value, propertyString());
        }

        public string message;
        public string Message
        {
            get => message;
            set => SetProperty(ref message, value, propertyString());
        }

        public bool messagevisible;
        public bool MessageVisible
        {
            get => messagevisible;
            set => SetProperty(ref messagevisible, value, propertyString());
        }

        /// <summary>
        /// Message is assigned before MessageVisible, so the new text is already in place when
        /// visibility turns true.
        /// </summary>
        public void SetMessageVisible(string message)
        {
            Message = message;
            MessageVisible = true;
        }

        /// <summary>
        /// Hides the message without clearing Message, so the old text stays until the next call to
        /// SetMessageVisible.
        /// </summary>
        public void DismissMessage() => MessageVisible = false;


        public List<Drivers> Drivers {get;set;}
        public List<RaceEvent> Events { get; set; }    
        

        

       
        /// <summary>
        /// Starts at 9999999999999 instead of 0, so any lap time of a realistic size is smaller
        /// than the initial value.
        /// </summary>
        public double FastestLap { get; set; } = 9999999999999;

        public int Laps { get; set; }

        public double columnwidth;
        public double columnWidth
        {
            get => columnwidth;
            set => SetProperty(ref columnwidth, value, propertyString());
        }

        public bool isspecialmode;
        public bool isSpecialMode
        {
            get => isspecialmode;
            set => SetProperty(ref isspecialmode, value, propertyString());
        }

        public Weather CurrentWeather { get; set; }




        //Textos localizables
        private string weathershow = "";
        public string WeatherShow
        {
            get => weathershow;
            set => SetProperty(ref weathershow, value, propertyString());
        }

        private string messgeshow = "";
        public string MessageShow
        {
            get => messgeshow;
            set => SetProperty(ref messgeshow, value, propertyString());
        }

        /// <summary>
        /// Starts at 0 and is not linked to FastestLap or FastestLapShowFormatted in this class, so
        /// each of the three is set separately.
        /// </summary>
        private double fastestlapshow = 0;
        public double FastestLapShow
        {
            get => fastestlapshow;
            set => SetProperty(ref fastestlapshow, value, propertyString());
        }

        private DateTime fastestlapshowformatted;
        public DateTime FastestLapShowFormatted
        {
            get => fastestlapshowformatted;
            set => SetProperty(ref fastestlapshowformatted, value, propertyString());
        }

        private bool safetyCarDeployed = false;
        public bool SafetyCarDeployed
        {
            get => safetyCarDeployed;
            set => SetProperty(ref safetyCarDeployed, value, propertyString());
        }

        private bool redFlagDeployed = false;
        public bool RedFlagDeployed
        {
            get => redFlagDeployed;
            set => SetProperty(ref redFlagDeployed, value, propertyString());
        }

        private bool isAnalogic = false;
        public bool IsAnalogic
        {
            get => isAnalogic;
            set => SetProperty(ref isAnalogic, value, propertyString());
        }

        protected override Task ExecuteLoadItemsCommand()
        {
            return null;
        }

      
    }
}
