/*
 * Manages the list of stored memory entries for cars and controllers and lets the user wipe them
 * all. LoadData checks the Bluetooth connection, reads the synced cars from CarController and
 * marks each entry free or taken. ResetCommand asks for confirmation, then clears sync data on the
 * stored cars, marks the listed entries free, sends "MEMO" over Bluetooth and broadcasts a removal
 * message. Both methods show the no-connection popup and stop when BluetoothManager is not
 * connected.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Evvilio.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using System.Collections.Generic;
using System.Linq;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.Views;
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Helper;

namespace Evvilio.ViewModels
{
    class TrackMemoryViewModel : BaseViewModel<Memory>
    {
        /// <summary>
        /// Busy indicator on the reset button; it stays on for the whole reset, including the final
        /// ten-second wait.
        /// </summary>
        ButtonWithActivityIndicator ProcessButtonReset = null;
        Button btnCancel;

        ContentPage Context = null;

        public Command LoadItemsCommand { get; set; }

        public Command ResetCommand { get; set; }

        public Command MenuCommand { get; set; }

        public TrackMemoryViewModel(ContentPage context)
        {
            this.Context = context;
            // Data starts false, and LoadData sets it to true when no entries come back.
            Data = false;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            ResetCommand = new Command(async () => await _ResetCommand());
            MenuCommand = new Command(async () => await _MenuCommand());
            ProcessButtonReset = Context.FindByName<ButtonWithActivityIndicator>("btnReset");
            this.btnCancel = this.Context.FindByName<Button>("btnCancel");
        }

        /// <summary>
        /// Load List Items
        /// </summary>
        /// <returns></returns>
        protected override async Task ExecuteLoadItemsCommand()
        {
            try
            {
                await LoadData();
            }
            catch (Exception ex)
            {

            }
        }

        private async Task _ResetCommand()
        {
            try
            {
                if (!ConnectedControl())
                {
                    return;
                }
                CustomDialogPage popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("CarPage_DeleteTitle", false), ResourceManagerHelper.GetTranslation("CarPage_DeleteAllDescription", false), true, true);
                await MopupService.Instance.PushAsync(popup, true);
                var arg = await popup.PopupClosedTask;
                // Continues only when the popup closes with a true result.
                if (arg)
                {
                    ProcessButtonReset.IsBusy = true;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnCancel.IsVisible = false;
                    });

                    CarController ctrl = new CarController();
                    var cars = await ctrl.GetList();
                    // Clears the sync fields of each car returned by GetList, saving each update
                    // before moving to the next.
                    foreach (var item in cars)
                    {
                        item.Sync = string.Empty;
                        item.ControllerID = string.Empty;
                        item.SyncID = string.Empty;
                        item.ObsoletedLink = false;
                        await ctrl.Update(item);
                    }

                    // Only the items already in ListData are marked free; the list is not reloaded
                    // here.
                    foreach (Memory memory in this.ListData)
                    {
                        memory.Libre = true;
                    }

                    // "MEMO" is sent to "01" with an empty value, and then the local sync state is
                    // cleared.
                    await BluetoothManager.Write("01", "MEMO", "");
                    BluetoothManager.ClearSync();

                    MessagingCenter.Send(new CarDB(), "REMOVE_ALLRACINGCAR");
                    // The button stays busy and cancel stays hidden for ten seconds after the
                    // commands are sent.
                    await Task.Delay(10000);
                    ProcessButtonReset.IsBusy = false;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnCancel.IsVisible = true;
                    });
                }
            }
            catch (Exception exc)
            {
                // On any failure, the button and cancel are restored and the exception message is
                // shown; cars already updated stay updated.
                ProcessButtonReset.IsBusy = false;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    btnCancel.IsVisible = true;
                });
                CustomDialogPage errorPopup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("CarPage_DeleteTitle", false), exc.Message, false, true);
                await MopupService.Instance.PushAsync(errorPopup, true);
                return;
            }
        }

        public async Task _MenuCommand()
        {
            await MopupService.Instance.PopAsync(true);
        }

        /// <summary>
        /// When not connected, shows the error popup without awaiting it and returns false, so
        /// callers can return at once.
        /// </summary>
        private bool ConnectedControl()
        {
            if (!BluetoothManager.connected)
            {
                CustomDialogPage popup = new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle", false), ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorDescription", false), false, true);
                _ = MopupService.Instance.PushAsync(popup, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Load controller Items
        /// </summary>
        /// <returns></returns>
        public async Task LoadData()
        {
            // Prevents overlapping loads. The early return on no connection is inside try, so
            // finally still clears IsBusy.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                if (!ConnectedControl())
                {
                    return;
                }

                ListData.Clear();
                // Data is set true before the query, so a failure leaves it true. After the query,
                // 0 cars gives true and 3 cars gives false.
                Data = true;
                CarController ctrl = new CarController();
                var cars = await ctrl.GetSyncListForMemoryPage();
                if (cars.Count() > 0)
                {
                    Data = false;
                }
                else
                {
                    Data = true;
                }
                foreach (var item in cars)
                {
                    // An entry is free only when both CarID and ControllerID equal this fixed
                    // value; any other pair, including a match on one side only, counts as taken.
                    if (item.CarID == "0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF"
                        && item.ControllerID == "0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF0XFF")
                    {
                        item.Libre = true;
                    }
                    else
                    {
                        item.Libre = false;
                    }
                    ListData.Add(item);
                }
            }

            catch (Exception ex)
            {
                // A failure stops loading; entries already added stay in ListData.
                return;
            }

            finally
            {
                IsBusy = false;
            }
        }
    }
}
