/*
 * Assigns tyre compounds to drivers, sizes and zooms the race screen's header, weather icon and
 * driver list, stops phantom cars when the race allows it, and applies change notifications for
 * track, race settings, cars, drivers and phantoms. Zoom is relative: ZoomInit applies
 * GlobalSettings.RaceScreenSize once and stores it in currentZoom, and _ZoomManager later applies
 * only the difference through _ZoomIn or _ZoomOut. Both of those then call CarAdded_Removed to
 * resize the list to fit every row. The change handlers share race.Drivers, ListData, config and
 * appGlobalSettings. Several of them serialize on lockChanges and queue their UI work onto the
 * main thread.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Mopups.Services;
using Newtonsoft.Json.Linq;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.InAppBilling;
using Evvilio.Clases;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.Utils;
using Evvilio.ViewModels;
using Evvilio.Views;
using Evvilio.Views.Widgets;
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.ListView.Helpers;
using Syncfusion.Maui.TabView;
using static Evvilio.Models.Race;

namespace Evvilio.Clases;

public abstract partial class RaceManagerBase : BaseViewModel<Drivers>
{
    /// <summary>
    /// With tyres disabled and no stops yet, the tyre argument is ignored and the driver gets soft
    /// consumption, dry weather values and the extra-soft image. Otherwise the compound sets the
    /// penalty (simulation only), TyreLaps (only when changed is true), the image and the weather
    /// fields. CurrentTyreShow is always assigned through the main thread.
    /// </summary>
    protected void SetNewTyre(Drivers d, enumTyre tyre, bool changed = true)
    {
        if (!config.Tyres && d.Stops == 0)
        {
            d.TyreLaps = appGlobalSettings.SimulationTyreSoftConsumption;
            d.weatherTyre = "S";
            d.weatherTyreInt = 0;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                d.CurrentTyreShow = ImageSource.FromFile("tyreextrasoft.png");
            });

            return;
        }

        switch (tyre)
        {
            case enumTyre.ExtraBlando:
                if (config.Simulation)
                {
                    d.frenoPenalty = appGlobalSettings.PenaltyTyreExtraSoftConsumption;
                }
                // Passing changed as false keeps the driver's current TyreLaps, so only the
                // penalty, image and weather fields are refreshed for the compound.
                if (changed)
                {
                    d.TyreLaps = appGlobalSettings.SimulationTyreExtraSoftConsumption;
                }

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    d.CurrentTyreShow = ImageSource.FromFile("tyreextrasoft.png");
                });
                d.weatherTyre = "S";
                d.weatherTyreInt = 0;
                break;
            case enumTyre.Blando:
                if (config.Simulation)
                {
                    d.frenoPenalty = appGlobalSettings.PenaltyTyreSoftConsumption;
                }
                if (changed)
                {
                    d.TyreLaps = appGlobalSettings.SimulationTyreSoftConsumption;
                }
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    d.CurrentTyreShow = ImageSource.FromFile("tyresoft.png");
                });
                d.weatherTyre = "S";
                d.weatherTyreInt = 0;
                break;
            case enumTyre.Intermedio:
                if (config.Simulation)
                {
                    d.frenoPenalty = appGlobalSettings.PenaltyTyreIntermediateConsumption;
                }
                if (changed)
                {
                    d.TyreLaps = appGlobalSettings.SimulationTyreIntermediateConsumption;
                }
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    d.CurrentTyreShow = ImageSource.FromFile("tyreintermediate.png");
                });
                d.weatherTyre = "S";
                d.weatherTyreInt = 0;
                break;
            case enumTyre.Duro:
                if (config.Simulation)
                {
                    d.frenoPenalty = appGlobalSettings.PenaltyTyreHardConsumption;
                }
                if (changed)
                {
                    d.TyreLaps = appGlobalSettings.SimulationTyreHardConsumption;
                }
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    d.CurrentTyreShow = ImageSource.FromFile("tyrehard.png");
                });
                d.weatherTyre = "S";
                d.weatherTyreInt = 0;
                break;
            // Wet is the only compound that sets weatherTyre to "LL" and weatherTyreInt to 1;
            // every dry compound uses "S" and 0.
            case enumTyre.Wet:
                if (config.Simulation)
                {
                    d.frenoPenalty = appGlobalSettings.PenaltyTyreRainConsumption;
                }
                if (changed)
                {
                    d.TyreLaps = appGlobalSettings.SimulationTyreRainConsumption;
                }
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    d.CurrentTyreShow = ImageSource.FromFile("tyrewet.png");
                });
                d.weatherTyre = "LL";
                d.weatherTyreInt = 1;
                break;
            // An enum value not listed above leaves the driver completely unchanged.
            default:
                return;
        }
    }

    /// <summary>
    /// Copies each control's current rendered Height into its HeightRequest, so the later += and -=
    /// adjustments start from a concrete value. Any name that FindByName cannot find yields null,
    /// and the property access then throws, since nothing here catches it.
    /// </summary>
    protected void InitializeHeight()
    {
        var stackHeader = Context.FindByName<StackLayout>("stackHeader");
        stackHeader.HeightRequest = stackHeader.Height;
        var imageHeader = Context.FindByName<Microsoft.Maui.Controls.Image>("imageHeader");
        imageHeader.HeightRequest = stackHeader.Height;

        var stackWidget = Context.FindByName<StackLayout>("stackWidget");
        stackWidget.HeightRequest = stackWidget.Height;

        var ItemsListView = Context.FindByName<SfListView>("ItemsListView");
        ItemsListView.HeightRequest = ItemsListView.Height;
    }

    /// <summary>
    /// Sizes the list to show every row without scrolling. For example, ItemSize 50 with 8 drivers
    /// gives a height of 400. With no drivers the height becomes 0.
    /// </summary>
    public void CarAdded_Removed()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var ItemsListView = Context.FindByName<SfListView>("ItemsListView");
            ItemsListView.HeightRequest = ItemsListView.ItemSize * race.Drivers.Count();
        });
    }

    /// <summary>
    /// The comparison and the update of currentZoom both run on the main thread, so successive
    /// calls are applied in order. For example, with currentZoom at 10, a value of 25 calls
    /// _ZoomIn(15) and stores 25; a later value of 20 calls _ZoomOut(5). The surrounding try only
    /// covers queuing the work; _ZoomIn and _ZoomOut catch their own exceptions.
    /// </summary>
    public void _ZoomManager(int value)
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (value == currentZoom)
                {
                    return;
                }

                if (value > currentZoom)
                {
                    //Si es mayor, zoom in
                    _ZoomIn(value - currentZoom);
                }
                else
                {
                    //Si es menor zoom out
                    _ZoomOut(currentZoom - value);
                }

                currentZoom = value;
            });
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// currentZoom is set first so that later _ZoomManager calls measure their difference from this
    /// starting offset. The weather icon grows by the offset only below 60 and is otherwise pinned
    /// to 60 by 60. For example, an offset of 40 adds 40 to both sides, while 75 gives exactly 60.
    /// </summary>
    private void ZoomInit()
    {
        try
        {
            currentZoom = GlobalSettings.RaceScreenSize;

            var stackHeader = Context.FindByName<StackLayout>("stackHeader");
            stackHeader.HeightRequest += GlobalSettings.RaceScreenSize;

            var imageHeader = Context.FindByName<Microsoft.Maui.Controls.Image>("imageHeader");
            imageHeader.HeightRequest += GlobalSettings.RaceScreenSize;

            var weather = Context.FindByName<Microsoft.Maui.Controls.Image>("imgWeather");
            if(GlobalSettings.RaceScreenSize < 60)
            {
                weather.HeightRequest += GlobalSettings.RaceScreenSize;
                weather.WidthRequest += GlobalSettings.RaceScreenSize;
            }
            else
            {
                weather.HeightRequest = 60;
                weather.WidthRequest = 60;
            }


            // Unlike the zoom steps, initialization grows both the list's HeightRequest and its
            // ItemSize directly instead of recomputing the height from the driver count.
            var ItemsListView = Context.FindByName<SfListView>("ItemsListView");
            ItemsListView.HeightRequest += GlobalSettings.RaceScreenSize;
            ItemsListView.ItemSize += GlobalSettings.RaceScreenSize;
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// The weather icon's limit is checked before the addition, so a height of 55 grown by 10 ends
    /// at 65. Once the height is at or above 60, it stops growing. Only the icon's height changes
    /// here, not its width.
    /// </summary>
    private void _ZoomIn(int value)
    {
        try
        {
            var stackHeader = Context.FindByName<StackLayout>("stackHeader");
            stackHeader.HeightRequest += value;

            var imageHeader = Context.FindByName<Microsoft.Maui.Controls.Image>("imageHeader");
            imageHeader.HeightRequest += value;

            var weather = Context.FindByName<Microsoft.Maui.Controls.Image>("imgWeather");
            if (weather.HeightRequest < 60)
            {
                weather.HeightRequest += value;
            }


            var ItemsListView = Context.FindByName<SfListView>("ItemsListView");
            // The row size changes first, because CarAdded_Removed multiplies the new ItemSize by
            // the driver count.
            ItemsListView.ItemSize += value;
            CarAdded_Removed();
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// Mirrors _ZoomIn with a lower limit. The weather icon shrinks only while its height is above
    /// 24, again checked before the subtraction, so 30 reduced by 10 ends at 20.
    /// </summary>
    private void _ZoomOut(int value)
    {
        try
        {
            var stackHeader = Context.FindByName<StackLayout>("stackHeader");
            stackHeader.HeightRequest -= value;

            var imageHeader = Context.FindByName<Microsoft.Maui.Controls.Image>("imageHeader");
            imageHeader.HeightRequest -= value;

            var weather = Context.FindByName<Microsoft.Maui.Controls.Image>("imgWeather");
            if (weather.HeightRequest > 24)
            {
                weather.HeightRequest -= value;
            }

            var ItemsListView = Context.FindByName<SfListView>("ItemsListView");
            ItemsListView.ItemSize -= value;
            CarAdded_Removed();
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// Forwards the driver to WriteCarREDUVariables and does nothing else.
    /// </summary>
    public void FormulaEAddBoost(Drivers d)
    {
        WriteCarREDUVariables(d);
    }

    /// <summary>
    /// Only phantom drivers are considered. The car is stopped when the driver has completed
    /// config.Laps (and that count is nonzero), when the race has not started, or when final is
    /// set. For example, with config.Laps at 10, a driver at lap 10 is stopped, but a driver at lap
    /// 0 with config.Laps at 0 is not stopped by the lap rule.
    /// </summary>
    public async Task checkPhantom(Drivers driver)
    {
        if (driver.Phantom)
        {
            bool phantomSafetyCar = false;

            if (driver.Laps != 0 && driver.Laps == config.Laps)
            {
                //Al final de la carrera, permito que se queden aparcados
                phantomSafetyCar = true;
            }

            //No deberia de pasar NUNCA a no ser por el phantom que permitiera el no estar en la inicializacion
            if (!raceStarted)
            {
                phantomSafetyCar = true;
            }

            if(final)
            {
                //Al final de la carrera, permito que se queden aparcados
                phantomSafetyCar = true;
            }

            //Si no estoy focalizado, no paro el coche
            if (!Context.IsFocused)
            {
                phantomSafetyCar = false;
            }

            // When PhantomAuto is on, AUTO is set to "0" before braking. FRENO 100 is then written
            // twice, each write awaited in sequence.
            if(phantomSafetyCar)
            {
                if (appGlobalSettings.PhantomAuto)
                {
                    await BluetoothManager.WriteCarSetting(driver, "AUTO", "0");
                }

                //Para el coche
                await BluetoothManager.WriteCarSetting(driver, "FRENO", $"{100}");
                await BluetoothManager.WriteCarSetting(driver, "FRENO", $"{100}");
            }
            
        }
    }

    /// <summary>
    /// Each of these async void wrappers forwards to its matching command task, including
    /// _dismissDriverApp, which forwards to _DeleteRowCommand. Callers cannot await them, and an
    /// exception from a command is raised on the synchronization context rather than returned.
    /// </summary>
    private async void _finishApp()
    {
        await _FinishCommand();
    }

    private async void _restartApp()
    {
        await _RestartCommand();
    }

    private async void _startApp()
    {
        await _StartCommand();
    }

    private async void _safetyCarApp()
    {
        await _SafetyCarCommand();
    }

    private async void _virtualSafetyCarApp()
    {
        await _VirtualSafetyCarCommand();
    }

    private async void _redFlagApp()
    {
        await _RedFlagCommand();
    }

    private async void _dismissMessageApp()
    {
        await _DismissMessageCommand();
    }

    private async void _trainingApp()
    {
        await _TrainingCommand();
    }

    private async void _penaltyApp()
    {
        await _PenaltyCommand();
    }

    private async void _dismissDriverApp()
    {
        await _DeleteRowCommand();
    }

    private async void _widgetsApp()
    {
        await _WidgetsCommand();
    }

    private async void _resultsApp()
    {
        await _ResultsCommand();
    }

    private async void _MenuApp()
    {
        await _MenuCommand();
    }

    private async void _ModeApp()
    {
        await _ModeCommand();
    }

    /// <summary>
    /// Reloads the selected track by blocking on .Result, and loads the online best lap only in
    /// Online mode. It then clears widgetMaster whatever the mode. Any exception is swallowed,
    /// which skips the widget reset as well.
    /// </summary>
    private void _TrackChanged(TrackDB e)
    {
        try
        {
            //Recoger mi selected track y con esto saber si es online
            selectedTrack = new TrackController().GetSelectedTrack().Result;

            if (config.RaceMode == Race.RaceMode.Online)
            {
                MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await LoadOnlineBestLap();
                });
            }

            //Reseteo los widgets
            widgetMaster.Clear();
        }
        catch (Exception e2)
        {

        }
    }

    /// <summary>
    /// The lock covers only the synchronous part. The main-thread lambda is queued and may run
    /// after lockChanges has been released.
    /// </summary>
    private void _SettingsChanged(RaceConfig e)
    {
        lock (lockChanges)
        {
            try
            {
                config = e;

                var tempSettings = new ConfigController().Get().Result;
                config.VSCSettings = tempSettings.VSC;
                // Overlays the stored VSC settings and tyre change time on the incoming config. A
                // stored TyreChangeSeconds of 0 becomes 6, and any other value is kept as it is.
                config.TyreChangeSeconds = tempSettings.TyreChangeSeconds == 0 ? 6 : tempSettings.TyreChangeSeconds;

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (config.RaceMode == Race.RaceMode.Online)
                    {
                        selectedTrack = new TrackController().GetSelectedTrack().Result;

                        //Compruebo que haya una pista seleccionada, sino saldria un error
                        if (selectedTrack == null)
                        {
                            MopupService.Instance.PushAsync(new CustomDialogPage(
                                    ResourceManagerHelper.GetTranslation("General_ERROR"),
                                    ResourceManagerHelper.GetTranslation("RaceManagerBase_20"),
                                    false,
                                    true));

                            // Returning here leaves the lambda early, so the PIT restrictions, the
                            // config reassignment, the property notification and SetGameMode are
                            // all skipped.
                            return;
                        }


                        //Pista no puede ser custom
                        if (selectedTrack.IsCustom)
                        {
                            MopupService.Instance.PushAsync(new CustomDialogPage(
                                ResourceManagerHelper.GetTranslation("General_ERROR"),
                                ResourceManagerHelper.GetTranslation("RaceManagerBase_11"),
                                false,
                                true), false);

                            return;
                        }

                        MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await LoadOnlineBestLap();
                            //Comprobar que coches tenemos en la cerca, y poner los rivales
                            await LoadRivals();
                        });
                    }
                    else
                    {
                        // The loop runs backwards so that removing an online driver does not shift
                        // the indices still to be visited. Each driver is removed from both
                        // race.Drivers and ListData.
                        for (int i = ListData.Count() - 1; i >= 0; i--)
                        {
                            if (ListData[i].IsOnline)
                            {
                                race.Drivers.Remove(ListData[i]);
                                ListData.Remove(ListData[i]);
                            }
                        }
                        idj.DataSource.Refresh();

                        //Compruebo si esta vacio, en ese caso activo el EmptyView
                        if (race.Drivers.Count() == 0)
                        {
                            race.EmptyList = true;
                        }
                        else
                        {
                            race.EmptyList = false;
                        }
                    }

                    //Por seguridad, si su Bluetooth no puede hacer PIT
                    if (!BluetoothManager.hasPIT)
                    {
                        config.Penalty = false;
                        config.Gasoil = false;
                        config.Tyres = false;
                    }

                    config = e;
                    OnPropertyChanged(nameof(Config));

                    SetGameMode(false);
                });
            }
            catch (Exception ex)
            {

            }
        }
    }

    /// <summary>
    /// Every driver whose selected car has this ID receives the car's phantom flag, speed limit,
    /// brake, fuel tank, tyre slots and lights. TyreType comes from the first tyre slot. The Where
    /// query is deferred and is evaluated by the foreach.
    /// </summary>
    private void _CarChanged(CarDB e)
    {
        lock (lockChanges)
        {
            try
            {
                if (race.Drivers != null && race.Drivers.Count() > 0)
                {
                    var drivers = race.Drivers.Where(d => d.SelectedCar.ID == e.ID);
                    if (drivers != null)
                    {
                        foreach (var d in drivers)
                        {
                            d.Phantom = e.Phantom;
                            d.SelectedCar.SpeedLimit = e.SpeedLimit;
                            d.SelectedCar.Brake = e.Brake;
                            d.SelectedCar.FuelTank = e.FuelTank;
                            d.SelectedCar.TyreS1 = e.TyreS1;
                            d.SelectedCar.TyreS2 = e.TyreS2;
                            d.SelectedCar.TyreS3 = e.TyreS3;
                            d.SelectedCar.TyreS4 = e.TyreS4;

                            d.Lights = e.Light;
                            d.Lights = e.Light;
                            d.GasoilType = e.FuelTank;
                            d.TyreType = GetTyre(e.TyreS1);

                            // The safety-car flag is cleared first and set again only when the
                            // car's phantom loads and is marked IsSecurity; a car that is not a
                            // phantom also gets SelectedPhantom cleared.
                            d.PhantomSafetyCar = false;

                            if (e.Phantom)
                            {
                                var selectedPhantom = new PhantomController().Get(e.PhantomID).Result;
                                d.SelectedPhantom = selectedPhantom;
                                if (selectedPhantom != null && selectedPhantom.IsSecurity)
                                {
                                    d.PhantomSafetyCar = true;
                                    d.MessageSF = ResourceManagerHelper.GetTranslation("RaceManagerPage_60");
                                }
                            }
                            else
                            {
                                d.SelectedPhantom = null;
                                d.PhantomSafetyCar = false;
                            }

                            // LoadDriversConfig is queued on the main thread, so it runs outside
                            // lockChanges and after the field updates above.
                            MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                await LoadDriversConfig(d);
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
    }

    /// <summary>
    /// Only the first driver with a matching ID is updated. With DriverRaceColor on, the driver
    /// keeps its color, and its border takes that color unless the driver is a guest, in which case
    /// the border is Black. With DriverRaceColor off, the color is Black and the border is White.
    /// </summary>
    private void _DriverChanged(DriverDB e)
    {
        lock (lockChanges)
        {
            try
            {
                if (race.Drivers != null && race.Drivers.Count() > 0)
                {
                    var drivers = race.Drivers.Where(d => d.ID == e.ID);
                    if (drivers != null && drivers.Count() > 0)
                    {
                        var driver = drivers.First();
                        driver.Name = e.Nombre;
                        driver.Dorsal = e.Dorsal;
                        driver.Color = appGlobalSettings.DriverRaceColor ? driver.Color : "Black";
                        driver.BorderColor = !driver.Invitado ? (appGlobalSettings.DriverRaceColor ? driver.Color : "White") : (appGlobalSettings.DriverRaceColor ? "Black" : "White");
                        driver.Junior = e.Junior;
                        driver.JuniorSpeed = e.JuniorSpeed;
                        driver.JuniorBox = e.JuniorBox;
                        driver.JuniorPenalty = e.JuniorPenalty;
                        driver.Sound = e.Sound;

                        MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await LoadDriversConfig(driver);
                        });
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
    }

    /// <summary>
    /// Renames the selected car of the first matching driver only. This handler runs without
    /// lockChanges.
    /// </summary>
    private void _CarNameChanged(CarDB e)
    {
        try
        {
            if (race.Drivers != null && race.Drivers.Count() > 0)
            {
                var drivers = race.Drivers.Where(d => d.SelectedCar.ID == e.ID);
                if (drivers != null && drivers.Count() > 0)
                {
                    var driver = drivers.First();
                    driver.SelectedCar.Nombre = e.Nombre;
                }
            }
        }
        catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Reloads the global settings synchronously under the lock, then queues a configuration reload
    /// for each current driver on the main thread.
    /// </summary>
    private void _Settings(ConfigDB e)
    {
        lock (lockChanges)
        {
            appGlobalSettings = new ConfigController().Get().Result;

            if (race.Drivers != null && race.Drivers.Count() > 0)
            {
                foreach (var d in race.Drivers)
                {
                    MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await LoadDriversConfig(d);
                    });
                }
            }
        }
    }

    /// <summary>
    /// Removes the first driver using this car from both collections. The deferred Where is
    /// evaluated again for the second First() call, and because race.Drivers still holds the driver
    /// at that point, the same driver is found. EmptyList is only ever set to true here, never
    /// reset to false.
    /// </summary>
    private void _PhantomChanged(CarDB e)
    {
        try
        {
            if (race.Drivers != null && race.Drivers.Count() > 0)
            {
                var drivers = race.Drivers.Where(d => d.SelectedCar.ID == e.ID);
                if (drivers.Count() > 0)
                {
                    ListData.Remove(drivers.First());
                    race.Drivers.Remove(drivers.First());

                    if (race.Drivers.Count() == 0)
                    {
                        race.EmptyList = true;
                    }

                    idj.DataSource.Refresh();
                }
            }
        }
        catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Removes every driver from both ListData and race.Drivers. The removals iterate over a ToList
    /// snapshot so that changing race.Drivers does not break the enumeration.
    /// </summary>
    private void _PhantomRefresh(CarDB e)
    {
        try
        {
            if (race.Drivers != null)
            {
                //copy collection

                foreach (var d in race.Drivers.ToList())
                {
                    ListData.Remove(d);
                    race.Drivers.Remove(d);
                }

                race.EmptyList = true;
                idj.DataSource.Refresh();
            }
        }
        catch (Exception ex)
        {

        }
    }
}
