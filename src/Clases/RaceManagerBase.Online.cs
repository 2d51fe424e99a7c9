/*
 * Applies a car setup received through an event to the matching driver and stores it in the car
 * database, then fetches the track's best time from a web service for the online driver and flags
 * whether online rivals exist. The setup handler acts only while the race has not started. The lap
 * loader fills both race-wide and driver display fields from a single service result.
 */
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Mopups.Interfaces;
using Mopups.Services;
using Evvilio.Utils;
using Syncfusion.Maui.DataSource.Extensions;
using Plugin.InAppBilling;
using SyneDex.Entities;
using Evvilio.Services;
using Microsoft.Maui.Platform;
using Plugin.BLE.Abstractions.Contracts;
using Microsoft.Maui.Controls;
using CommunityToolkit.Mvvm.Messaging;

namespace Evvilio.Clases
{
    public abstract partial class RaceManagerBase : BaseViewModel<Drivers>
	{
        /// <summary>
        /// The driver is found by car ID, and when several drivers share that car only the first is
        /// changed; once the race has started the event is ignored.
        /// </summary>
        private async void OnSetReglajesHandler(object sender, Car c)
        {
            var drivers = race.Drivers.Where(d => d.SelectedCar.ID == c.ID);
            if (drivers!=null && drivers.Count()>0 && !raceStarted)
            {
                var driver = drivers.First();
                var currentCar = driver.SelectedCar;
                var itemCar1 =currentCar;
                itemCar1.SpeedLimit = c.SpeedLimit;
                itemCar1.Brake = c.Brake;
                driver.Lights = c.Light;
                driver.GasoilType = c.FuelTank;
                // Only the first tyre slot sets the driver's tyre type, while all four slots are
                // written to the stored car below.
                driver.TyreType = GetTyre(c.TyreS1);

                var carController = new CarController();
                var carDB = await carController.Get(c.ID);
                // If no stored car matches the ID nothing is saved, but the driver configuration
                // is still reloaded.
                if (carDB != null)
                {
                    carDB.SpeedLimit = c.SpeedLimit;
                    carDB.Brake = c.Brake;
                    carDB.FuelTank = c.FuelTank;
                    carDB.TyreS1 = c.TyreS1;
                    carDB.TyreS2 = c.TyreS2;
                    carDB.TyreS3 = c.TyreS3;
                    carDB.TyreS4 = c.TyreS4;
                    carDB.Light = c.Light;
                    await carController.Update(carDB);
                }
                await LoadDriversConfig(driver);
            }
        }

        protected async Task LoadOnlineBestLap()
		{
			// Any exception, including service errors, ends the method silently.
			try
			{
				var onlineDrivers = race.Drivers.Where(d => d.IsOnline);
				if (onlineDrivers != null)
				{
					double time = 0;
					if (onlineDrivers.Count() > 0) {
						time = onlineDrivers.First().BestLap;
					}

                    var tctrl = new ServiceConnect<Track_Time>();
					var res = await tctrl.RefreshDataAsync("api/Track/GetTimeByTrack?TRACKID=" + selectedTrack.ID, "", true);
					// A null service result leaves every lap field unchanged.
					if (res != null)
					{
						// The service time is shown as the race's fastest lap and as the online
						// driver's best lap.
						race.FastestLapShow = res.Time;
						race.FastestLapShowFormatted = DateUtils.DateFromDouble(res.Time);
						// With no online driver, First throws and the empty catch below ends the
						// method with only the race's fastest lap set.
						var driver = onlineDrivers.First();
						driver.BestLap = res.Time;
						driver.BestLapShowFormatted = DateUtils.DateFromDouble(res.Time);
						driver.FastestLapShowFormatted = DateUtils.DateFromDouble(res.Time);
						driver.Speed = res.Speed;
					}
				}
			}
			catch (Exception) { }
		}

        /// <summary>
        /// Online rivals are the drivers that joined from the network (IsOnline).
        /// </summary>
        protected async Task LoadRivals()
        {
            // The method only sets this flag and awaits nothing, so it completes synchronously.
            HasRivals = race.Drivers.Any(d => d.IsOnline);
        }
	}
}
