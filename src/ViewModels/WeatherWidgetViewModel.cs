using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Utils;
using Evvilio.Views;
using Evvilio.Views.Widgets;
using System;
using System.Threading.Tasks;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// Dashboard widget showing the race weather as a translated text.
    /// </summary>
    public class WeatherWidgetViewModel : WidgetBaseViewModel<Race>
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
        /// Not read anywhere in this class.
        /// </summary>
        public double BestTime;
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
        public WeatherWidgetViewModel(ContentView context)
        {
            this.Context = context;
            this.LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        }

        public override void Initialize(Race raceData, string ID, long DriverID = -1)
        {
            _race = raceData;
            this.WidgetID = ID;
            // The widget starts on the "S" text before any race data is read.
            Data = ParseWeather("S");
        }

        public override void Update()
        {
            Data = ParseWeather(_race.WeatherShow);
        }

        public override void Clear()
        {
            base.Clear();
            Data = ParseWeather("S");
        }

        private string ParseWeather(string currentWeather)
        {
            // Codes "S", "N" and "LL" have their own text; any other value, including null, falls
            // back to the "S" text.
            switch (currentWeather)
            {
                case "S":
                    return ResourceManagerHelper.GetTranslation("WidgetsPage_17");
                case "N":
                    return ResourceManagerHelper.GetTranslation("WidgetsPage_18");
                case "LL":
                    return ResourceManagerHelper.GetTranslation("WidgetsPage_19");
            }
            return ResourceManagerHelper.GetTranslation("WidgetsPage_17");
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
