/*
 * Backs a page that edits one circuit record. The constructor takes the page and a CircuitDB,
 * creating an empty record when none is given, and copies its Nombre into the bindable Name. It
 * then wires four commands to private handlers. Save writes Name back to the record and updates it
 * through CircuitController, Delete removes the record, and Cancelar pops the modal page. LoadData
 * exposes the record through Data behind an IsBusy guard.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mopups.Services;
using Evvilio.Controls;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Services;
using Evvilio.Models.Database;
using Microsoft.Maui.Controls;
using Evvilio.Views;

namespace Evvilio.ViewModels
{
    public class CircuitDetailViewModel : MasterViewModel
    {

        private ContentPage Context;


        /// <summary>
        /// The record being edited; after the constructor it is never null, so the handlers use it
        /// without checks.
        /// </summary>
        private CircuitDB circuitdb;
        private string name = string.Empty;

        public string Name
        {
            get { return name; }
            set { SetProperty(ref name, value); }
        }

        public Command LoadItemsCommand { get; set; }
        public Command SaveCommand { get; set; }
        public Command DeleteCommand { get; set; }
        public Command CancelarCommand { get; set; }



        List<string> globalMessages = new List<string>();

        public CircuitDetailViewModel(ContentPage context, CircuitDB circuitdb)
        {
            this.Context = context;
            this.Data = false;
            this.circuitdb = circuitdb;

            // A missing record is replaced by a fresh CircuitDB, so Save then sends a blank record
            // with the entered name to Update.
            if (this.circuitdb == null)
                this.circuitdb = new CircuitDB();

            this.Name = this.circuitdb.Nombre;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            SaveCommand = new Command(async () => await _SaveCommand());
            DeleteCommand = new Command(async () => await _DeleteCommand());
            CancelarCommand = new Command(async () => await _CancelarCommand());


            // The delete toolbar item is added only when ID is non-zero. A record whose ID is 0
            // gets a page with save and cancel but no delete.
            if (this.circuitdb.ID != 0)
            {
                var delete_item = new ToolbarItem();
                delete_item.Text = ResourceManagerHelper.GetTranslation("General_Borrar");
                delete_item.Command = DeleteCommand;

                var toolbar = delete_item;

                Context.ToolbarItems.Add(toolbar);
            }


        }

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


        private async Task _SaveCommand()
        {


            // Name is copied into the record only here, so edits in the page leave circuitdb
            // untouched until Save runs.
            circuitdb.Nombre = Name;
            await new CircuitController().Update(circuitdb);

        }

        private async Task _DeleteCommand()
        {

            await new CircuitController().Delete(circuitdb);

        }

        private async Task _CancelarCommand()
        {

            await Context.Navigation.PopModalAsync();

        }

        public async Task LoadData()
        {

            // A load started while another is running returns at once rather than waiting.
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {

                Data = circuitdb;



            }
            catch (Exception ex)
            {

            }
            finally
            {
                IsBusy = false;
            }

        }





    }
}
