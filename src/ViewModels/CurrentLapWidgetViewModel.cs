using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Evvilio.Models;
using Evvilio.Utils;
using Evvilio.Views;
using Evvilio.Views.Widgets;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// Dashboard widget showing the lap count of the first driver in the race.
    /// </summary>
    public class CurrentLapWidgetViewModel : WidgetBaseViewModel<Race>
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
        public CurrentLapWidgetViewModel(ContentView context)
        {
            this.Context = context;
            this.LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        }

        public override void Initialize(Race raceData, string ID, long DriverID = -1)
        {
            _race = raceData;
            this.WidgetID = ID;
            // Only Drivers[0] is read; with no drivers a dash is shown.
            if (_race.Drivers.Count() > 0)
            {
                // Initialize assigns the raw lap number, while Update turns zero into a dash and
                // other counts into text.
                Data = _race.Drivers[0].Laps;
            }
            else
            {
                Data = " - ";
            }
        }

        public override void Clear()
        {
            base.Clear();
            Data = " - ";
        }

        public override void Update()
        {
            // With no drivers Update leaves the previous value on screen.
            if (_race.Drivers.Count > 0)
            {
                // Zero laps shows " - " so a race that has not started shows no lap number.
                Data = _race.Drivers[0].Laps == 0 ? " - " : _race.Drivers[0].Laps.ToString();
            }

        }

        /// <summary>
        /// Método de carga de datos
        /// </summary>
        protected override async Task ExecuteLoadItemsCommand()
        {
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
