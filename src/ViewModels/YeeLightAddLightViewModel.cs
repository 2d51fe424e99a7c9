/*
 * Lets the user attach a discovered Yeelight bulb to the lighting event named by EventName. A scan
 * through YeelightProvider is started from the navigation bar button. After a fixed wait, LoadData
 * turns the provider's device list into YeelightLight rows, using a stored name when the database
 * has one. Selecting a row opens an effect picker and stores the chosen color, effect and
 * intensity for that bulb and event, unless the pair is already stored; Identify sends the
 * Identify effect to the bulb. Data is a bool that stays true until at least one device is listed,
 * and failures end in empty catch blocks.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Mopups.Services;
using Evvilio.Clases.Yeelight;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Providers;
using Evvilio.Views;
using Evvilio.Views.NavigationBar;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using YeelightAPI;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace Evvilio.ViewModels
{
    public class YeeLightAddLightViewModel : BaseViewModel<YeelightLight>
    {
        #region Atributos

        #endregion

        #region Propiedades
        private ContentPage Context;
        /// <summary>
        /// Expected to be a YeelightEventsEnum member name; _SelectCommand parses it, and any other
        /// value makes selection stop silently.
        /// </summary>
        private string EventName;
        /// <summary>
        /// Comando principal de carga del ViewModel
        /// </summary>
        public Command LoadItemsCommand { get; set; }
        public Command SelectCommand { get; set; }
        public Command IdentifyCommand { get; set; }
        public Command ScanDevicesCommand { get; set; }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public YeeLightAddLightViewModel(ContentPage context,string eventName)
        {
            this.Context = context;
            this.EventName = eventName;
            // Stays true until LoadData lists at least one device.
            this.Data = true;
            
            this.LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            // The command parameter is the bulb's internal ID, matched against Id in the
            // provider's device list.
            this.SelectCommand = new Command<string>(async (String internalID) => await _SelectCommand(internalID));
            this.IdentifyCommand = new Command<string>(async (String internalID) => await _IdentifyCommand(internalID));
            this.ScanDevicesCommand = new Command(async () => await _ScanDevicesCommand());

            CustomNavigationBar CustomNavigation = Context.FindByName<CustomNavigationBar>("CustomNavigation");
            ObservableCollection<NavigationBarCommand> Commands = new ObservableCollection<NavigationBarCommand>() {
                new NavigationBarCommand(){ Icon="navadd", Text = ResourceManagerHelper.GetTranslation("CarsPage_New"), Command = ScanDevicesCommand},
            };
            // The single navigation bar button runs ScanDevicesCommand.
            CustomNavigation.Initialize(true, ResourceManagerHelper.GetTranslation("LightStudio_18"), Commands, Colors.Transparent);
        }

        private async Task _ScanDevicesCommand()
        {
            Label findTxt = Context.FindByName<Label>("findTxt");
            try
            {
                await YeelightProvider.DiscoverDevice();
                // Label text is changed on the main thread, as UI elements require.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    findTxt.Text = ResourceManagerHelper.GetTranslation("LightStudio_17");
                });
                // LoadData runs 10000 ms after discovery returns; if a load is already running,
                // IsBusy makes this one return at once.
                await Task.Delay(10000);
                await LoadData();
            }
            catch (Exception)
            {
            }
        }

        protected async Task _SelectCommand(String internalID)
        {
            try
            {
 
                YeelightDB light = new YeelightDB();
                light.InternalID = internalID;
                light.Trigger = EventName;
                //Revisar si la bombilla ya está asignada al evento
                if (new YeelightController().FindEffect(internalID,EventName).Result != null)
                {

                    // FindEffect blocks through .Result; an existing record for the same bulb and
                    // event ends the command after this dialog, so a bulb is stored at most once
                    // per event here.
                    await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), "La bombilla ya está configurada para este evento"));

                    return;
                }
                //Mostrar el popup de configuración
                var enumerable = from d in YeelightProvider.GetDeviceList() where d.Id == internalID select d;
                // A bulb no longer in the provider list ends the command without storing anything.
                if (enumerable.Count() > 0)
                    {
                    // The picker starts from white, the Fixed effect and intensity 100; Enum.Parse
                    // throws when EventName is not a member name, and the catch below ends the
                    // command.
                    var task = new YeeLightEffectPickerPage(new YeelightEffectConfiguration()
                    {
                        Color = "#FFFFFF",
                        Device = enumerable.First(),
                        Effect = YeelightEffectEnum.Fixed,
                        Intensity = 100,
                    }, (YeelightEventsEnum)Enum.Parse(typeof(YeelightEventsEnum), EventName));
                   
                    await MopupService.Instance.PushAsync(task);

                    // Waits until the popup closes, then copies its color, effect (as enum name
                    // text) and intensity into the record before inserting it.
                    var result = await task.PopupClosedTask;
                    light.Color = result.Color;
                    light.Effect = result.Effect.ToString();
                    light.Intensity = result.Intensity;
                    await new YeelightController().Insert(light);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies the light's settings into a record and passes it to Update only when FindEffect
        /// finds no record for the same internal ID and trigger.
        /// </summary>
        private async Task Save(YeelightLight light)
        {
            try
            {
                YeelightDB dbLight = new YeelightDB();
                dbLight.InternalID = light.InternalID;
                dbLight.Trigger = light.Trigger;
                if (new YeelightController().FindEffect(light.InternalID, light.Trigger).Result == null)
                {
                    dbLight.Color = light.Color;
                    dbLight.Intensity = light.Intensity;
                    dbLight.Effect = light.Effect.ToString();

                    await new YeelightController().Update(dbLight);
                }
            }
            catch (Exception)
            {
            }
        }
        private async Task _IdentifyCommand(String InternalID)
        {
            try
            {
                // Looks up the bulb by internal ID; an unknown ID does nothing.
                var enumerable = from d in YeelightProvider.GetDeviceList() where d.Id == InternalID select d;
                if (enumerable.Count() > 0)
                {
                    YeelightEffectConfiguration configuration = new YeelightEffectConfiguration()
                    {
                        Effect = YeelightEffectEnum.Identify,
                        Device = enumerable.First()
                    };
                    // The configuration has only Effect and Device set.
                    new WrapperEffect().SetEffect(configuration.Device, configuration);
                }
            }
            catch (Exception)
            {
            }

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
                return;
            //Marcar en ejecución antes de la carga
            this.IsBusy = true;
            // An exception partway through the device loop leaves the rows added so far; the
            // finally still resets IsBusy.
            try
            {
                // Data returns to true on each load and goes back to false below only when a
                // device is listed.
                this.Data = true;
                #region Preparar la carga de datos
                // Cleared first so each load rebuilds the rows from the current device list.
                ListData.Clear();
                Label findTxt = Context.FindByName<Label>("findTxt");
                // Shows the device count, posted to the main thread because UI elements must be
                // changed there.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    findTxt.Text = YeelightProvider.GetDeviceList().Count().ToString();
                });
                #endregion

                #region Carga de datos
                //Carga de datos de la API
                foreach (var device in YeelightProvider.GetDeviceList())
                {
                    YeelightLight light = new YeelightLight();
                    // Blocks on a database lookup for each device; the first stored name is used,
                    // otherwise the raw device ID is shown.
                    var list = new YeelightController().GetDeviceByInternalID(device.Id).Result;
                    if (list.Count>0)
                    {
                        light.Name = list.First().Name;
                    }
                    else
                    {
                        light.Name = device.Id;
                    }
                    light.InternalID = device.Id;
                    ListData.Add(light);
                }
                // With no devices, Data stays true.
                if (ListData.Count>0)
                {
                    this.Data = false;
                }   
                    #endregion

                #region Fin de la tarea de carga
            }
            catch (Exception)
            {
            }
            finally
            {
                //Terminó la tarea de carga
                this.IsBusy = false;

            }
            #endregion
        }

        #endregion

    }
}
