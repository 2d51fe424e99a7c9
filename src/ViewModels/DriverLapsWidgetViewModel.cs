/*
 * Lists the laps of one chosen driver in the running race, each with its gap to the best lap this
 * widget has recorded for that driver. Data holds the Race, ListData the LapWidget rows refreshed
 * through the SFList list view, and DriverList the drivers loaded from DriverController for the
 * DriverPickerAPP picker. Initialize and Edit reload DriverList and mark the assigned driver.
 * Picking a driver through SetPlayerCommand resets the rows and publishes the new assignment in an
 * UPDATE_WIDGET message. Update appends the driver's latest lap once per lap index, and Clear
 * empties the rows and the best time.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Utils;
using Evvilio.Views;
using Evvilio.Views.Widgets;
using SyneDex.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Evvilio.ViewModels
{
    public class DriverLapsWidgetViewModel : WidgetBaseViewModel<LapWidget>
    {
        #region Atributos
        /// <summary>
        /// Comando principal de carga del ViewModel
        /// </summary>
        public Command LoadItemsCommand { get; set; }
        /// <summary>
        /// Lowest lap time among the rows added since the last reset; 0 means no lap has been added
        /// yet, and Update takes the next lap as the best.
        /// </summary>
        public double BestTime;
        private bool driverTapped = false;
        /// <summary>
        /// ID of the driver this widget follows; Initialize only looks it up when it is positive.
        /// </summary>
        private long currentPlayerID;
        /// <summary>
        /// Found once in the constructor by the name SFList; Update refreshes its data source after
        /// each added row.
        /// </summary>
        private Syncfusion.Maui.ListView.SfListView listView = null;
        private ObservableCollection<DriverDB> driverList;
        public Command SetPlayerCommand { get; set; }
        private int assignedindex = 0;
        private string driverName;
        private bool isEmpty;
        #endregion
        #region Propiedades
        /// <summary>
        /// Main content grid
        /// </summary>
        private ContentView Context;


        /// <summary>
        /// The CollectionChanged handler is attached only to the collection created in the
        /// constructor, so a collection assigned here is not hooked.
        /// </summary>
        public ObservableCollection<DriverDB> DriverList { get => driverList; set => SetProperty(ref driverList, value); }

        /// <summary>
        /// Position in DriverList of the assigned driver; UpdateDrivers resets it to 0 before
        /// searching.
        /// </summary>
        public int AssignedIndex { get => assignedindex; set => SetProperty(ref assignedindex, value); }
        public string DriverName { get => driverName; set => SetProperty(ref driverName, value); }
        public bool IsEmpty { get => isEmpty; set => SetProperty(ref isEmpty, value); }
        #endregion
        /// <summary>
        /// Constructor
        /// </summary>
        public DriverLapsWidgetViewModel(ContentView context)
        {
            this.Context = context;
            this.LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            this.SetPlayerCommand = new Command(async () => await _SetPlayerCommand());
            DriverList = new ObservableCollection<DriverDB>();
            DriverList.CollectionChanged += this.DriverList_CollectionChanged;
            // The lookup runs once, so the SFList element must already exist in the ContentView
            // when this constructor runs.
            listView = this.Context.FindByName<Syncfusion.Maui.ListView.SfListView>("SFList");
            IsEmpty = true;
        }

        public override void Initialize(Race raceData, string ID, long DriverID = -1)
        {
            Data = raceData;
            this.WidgetID = ID;
            // UpdateDrivers runs before currentPlayerID takes the new DriverID, so its own match
            // uses the previous ID (0 on a fresh instance); the lookup below repeats the match
            // with the new ID.
            UpdateDrivers();
            currentPlayerID = DriverID;
            //Mostrar el driver actual
            if (currentPlayerID > 0)
            {
                 //Mostrar el Player que está asignado a este widget
                var d = DriverList.Where(d => d.ID == currentPlayerID).FirstOrDefault();
                // If the ID is not in the loaded list, AssignedIndex stays as UpdateDrivers left
                // it and DriverName is unchanged.
                if (d != null)
                {
                    AssignedIndex = DriverList.IndexOf(d);
                    DriverName = d.Nombre;
                }
            }
        }

        public override void Edit()
        {
            base.Edit();
            UpdateDrivers();
        }

        private void UpdateDrivers()
        {
            DriverList.Clear();
            // .Result blocks until the controller returns the list.
            List<DriverDB> drivers = new DriverController().GetList().Result;
            DriverList.Clear();
            int i = 0;
            AssignedIndex = 0;
            // Each Add raises CollectionChanged, which re-announces DriverList; the matching
            // driver's position i becomes AssignedIndex, so the third driver gives 2. DriverName
            // changes only on a match.
            foreach (DriverDB driver in drivers)
            {
                DriverList.Add(driver);
                if (driver.ID == currentPlayerID)
                {
                    AssignedIndex = i;
                    DriverName = driver.Nombre;
                }
                i++;
            }
        }

        /// <summary>
        /// Evento de cambio en el listado de conductores, que produce que se tenga que refrescar la lista
        /// </summary>
        private void DriverList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Runs for every Add and for each Clear, so bindings to DriverList are notified once
            // per change.
            OnPropertyChanged(nameof(DriverList));
        }

        protected async Task _SetPlayerCommand()
        {
            var picker = Context.FindByName<Picker>("DriverPickerAPP");
            // A negative SelectedIndex means nothing is picked, and the command then does nothing.
            if (picker.SelectedIndex >= 0)
            {
                // Rows, BestTime and IsEmpty are reset so gaps for the new driver are not measured
                // against the previous driver's laps.
                ListData.Clear();
                BestTime = 0;
                IsEmpty = true;
                driverTapped = false;
                // Matches by ID, not by object; First throws if the picked driver's ID is not in
                // DriverList.
                var d = DriverList.Where(d => d.ID == ((DriverDB)picker.SelectedItem).ID).First();
                currentPlayerID = d.ID;
                DriverName = d.Nombre;
                // Publishes this widget's ID and the chosen driver ID under UPDATE_WIDGET for any
                // subscriber.
                MessagingCenter.Send(new WidgetElement() { ID = WidgetID, Player = currentPlayerID }, "UPDATE_WIDGET");
            }
        }

        public override void Update()
        {
            try
            {

                // Filters the race's drivers by the followed ID; with no match nothing is added.
                var drivers = ((Race)Data).Drivers.Where(d => d.ID == currentPlayerID);
                if (drivers.Count() > 0)
                {
                    var driver = drivers.First();
                    // Only the latest lap is read per call, so if two laps finish between calls
                    // only the later one is added; an empty LapsTime throws here and the catch
                    // drops this update.
                    var lap = driver.LapsTime.Last();
                    LapWidget lapWidget = new LapWidget();
                    lapWidget.Index = lap.Index;
                    lapWidget.Speed = lap.Speed;
                    lapWidget.Time = lap.Time;

                    //Revisar si la posición anterior ya está en el listado
                    if (ListData.Where(d => d.Index == lapWidget.Index).Count() == 0)
                    {
                        // A row is added only when no row has this Index yet, so repeated Update
                        // calls during the same lap add nothing.
                        if (BestTime == 0) //VUeltas de ajuste de pista
                        {
                            BestTime = lapWidget.Time;
                            lapWidget.Difference = 0;
                        }
                        else if (lapWidget.Time < BestTime)
                        {
                            BestTime = lapWidget.Time;
                            lapWidget.Difference = 0;
                        }
                        else
                        {
                            // Reached when the lap is equal or slower, so the gap is the lap minus
                            // the best: best 62.0 and lap 63.5 give 1.5.
                            var diff = lapWidget.Time - BestTime;
                            if (diff < 0)
                                diff *= -1;
                            lapWidget.Difference = diff;

                        }
                        IsEmpty = false;
                        // Earlier rows keep the gap measured against the best at the time they
                        // were added: laps 62.0, 63.5 (gap 1.5) then 61.0 (new best, gap 0) leave
                        // the 63.5 row at 1.5.
                        ListData.Add(lapWidget);
                        // Makes the SFList list view re-read its source so the new row appears.
                        listView.DataSource.Refresh();
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        public override void Clear()
        {
            // The laps and BestTime are reset here, so after a reset only the new laps are listed
            // and measured.
            base.Clear();
            ListData.Clear();
            BestTime = 0;
            IsEmpty = true;
        }

        /// <summary>
        /// Método de carga de datos
        /// </summary>
        protected override async Task ExecuteLoadItemsCommand()
        {
            try
            {
                // Exceptions from LoadData are discarded.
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

            // The finally resets IsBusy even if the body throws.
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

    /// <summary>
    /// Row of the lap list; times are kept as doubles and converted for display on each read.
    /// </summary>
    public class LapWidget
    {
        public int Index { get; set; }
        public double Time { get; set; }

        public DateTime TimeShow
        {
            get
            {
                // Recomputed through DateUtils on every read; nothing is cached.
                return DateUtils.DateFromDouble(Time);
            }
        }
        public double Speed { get; set; }
        /// <summary>
        /// Gap to the best lap at the moment the row was added; 0 for a lap that became the new
        /// best.
        /// </summary>
        public double Difference { get; set; }

        public DateTime DifferenceShow
        {
            get
            {
                return DateUtils.DateFromDouble(Difference);
            }
        }
    }
}
