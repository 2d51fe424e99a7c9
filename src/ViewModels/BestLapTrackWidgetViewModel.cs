/*
 * Shows the best lap time for the selected track by comparing the times stored for that track with
 * the running race's fastest lap. Initialize reads the selected track and its stored times once.
 * Update either takes the race's fastest lap when it beats the held best, or reloads the stored
 * times. Clear reloads the stored times after the base reset. bestTime holds the number behind
 * what Data shows, and DateTime.MinValue in Data means there is no time to show; every controller
 * call blocks on .Result, so these methods run synchronously.
 */
using Microsoft.Maui.Controls;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Utils;
using Evvilio.Views;
using Evvilio.Views.Widgets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evvilio.ViewModels
{
    public class BestLapTrackWidgetViewModel : WidgetBaseViewModel<Race>
    {
        #region Atributos
        /// <summary>
        /// Elemento de carrera a mostrar
        /// </summary>
        private Race _race;
        /// <summary>
        /// Comando principal de carga del ViewModel
        /// </summary>
        public Command LoadItemsCommand { get; set; }
        /// <summary>
        /// Starts at double.MaxValue so that, when the track has no stored times, any race fastest
        /// lap compared in Update is lower and gets shown.
        /// </summary>
        private double bestTime = double.MaxValue;
        private TrackDB selectedTrack;
        private List<TrackTimeDB> times;
        #endregion
        #region Propiedades
        /// <summary>
        /// Main content grid
        /// </summary>
        private ContentView Context;
        #endregion
        /// <summary>
        /// Constructor
        /// </summary>
        public BestLapTrackWidgetViewModel(ContentView context)
        {
            this.Context = context;
            this.LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        }

        public override void Initialize(Race raceData, string ID, long DriverID = -1)
        {
            _race = raceData;
            this.WidgetID = ID;
            // Without a selected track, no stored times are read and Data falls back to
            // DateTime.MinValue.
            selectedTrack = new TrackController().GetSelectedTrack().Result;
            if (selectedTrack != null)
            {
                times = new TrackController().GetTrackTimes(selectedTrack.ID).Result;
                if (times.Count() > 0)
                {
                    // Ascending order by Time puts the lowest first: for stored times 65.2 and
                    // 63.9, the 63.9 entry gives both Data (formatted) and bestTime. The Count
                    // check above keeps First from throwing on an empty list.
                    Data = times.OrderBy(d => d.Time).First().TimeFormatted;
                    bestTime = times.OrderBy(d => d.Time).First().Time;
                }
                else
                {
                    Data = DateTime.MinValue;
                }
            }
            else
            {
                Data = DateTime.MinValue;
            }
        }

        public override void Update()
        {
            // Only a strictly lower race value wins; a fastest lap equal to bestTime goes to the
            // else branch.
            if (_race.FastestLap < bestTime)
            {
                // The raw double is turned into a date-time value through DateUtils before being
                // shown.
                Data = DateUtils.DateFromDouble(_race.FastestLap);
                bestTime = _race.FastestLap;
            }
            else
            {
                // When the race does not beat the held best, Data and bestTime are rebuilt from
                // the stored track times; with no selected track both keep their previous values.
                if (selectedTrack != null)
                {
                    times = new TrackController().GetTrackTimes(selectedTrack.ID).Result;
                    if (times.Count() > 0)
                    {
                        Data = times.OrderBy(d => d.Time).First().TimeFormatted;
                        bestTime = times.OrderBy(d => d.Time).First().Time;
                    }
                    else
                    {
                        Data = DateTime.MinValue;
                    }
                }
            }
                
        }

        public override void Clear()
        {
            base.Clear();
            // With no selected track, Data keeps whatever base.Clear left in it.
            if (selectedTrack != null)
            {
                times = new TrackController().GetTrackTimes(selectedTrack.ID).Result;
                if (times.Count() > 0)
                {
                    Data = times.OrderBy(d => d.Time).First().TimeFormatted;
                    bestTime = times.OrderBy(d => d.Time).First().Time;
                }
                else
                {
                    Data = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Método de carga de datos
        /// </summary>
        protected override async Task ExecuteLoadItemsCommand()
        {
            // Any exception from LoadData is discarded, so the command never reports an error.
            try
            {
                await LoadData();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Método de carga de datos
        /// </summary>
        public async Task LoadData()
        {
            #region Control de concurrencia
            //Si ya hay una tarea en ejecución, no hacer nada
            if (IsBusy)
            {
                return;
            }
            //Marcar en ejecución antes de la carga
            this.IsBusy = true;
            #endregion

            // The finally resets IsBusy even if the body throws, so later calls are not refused.
            try
            {
                #region Preparar la carga de datos
                #endregion

                #region Carga de datos

                #endregion
            }
            #region Fin de la tarea de carga
            finally
            {
                //Terminó la tarea de carga
                this.IsBusy = false;

            }
            #endregion
        }

    }
}
