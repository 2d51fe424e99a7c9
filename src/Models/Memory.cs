/*
 * Bindable record linking a car ID, a controller ID and number, a name and a Libre flag, each
 * written through the base class's SetProperty, while ID is a plain auto-property. carID, libre
 * and controllerID are public fields, so writing them directly skips SetProperty.
 */
using System;

using System.Threading.Tasks;

namespace Evvilio.Models
{
    public class Memory : ViewModels.MasterViewModel
    {
        public string ID { get; set; }
        public string carID;
        public string CarID
        {
            get => carID;
            set => SetProperty(ref carID, value, propertyString());
        }
        public bool libre;
        public bool Libre
        {
            get => libre;
            set => SetProperty(ref libre, value, propertyString());
        }
        public string controllerID;
        public string ControllerID
        {
            get => controllerID;
            set => SetProperty(ref controllerID, value, propertyString());
        }
        private int mandoNum;
        public int MandoNum
        {
            get => mandoNum;
            set => SetProperty(ref mandoNum, value, propertyString());
        }

        private string nombre;
        public string Nombre
        {
            get => nombre;
            set => SetProperty(ref nombre, value, propertyString());
        }

        public Memory()
        {
        }

        protected override Task ExecuteLoadItemsCommand()
        {
            return null;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: value fields are duplicated, while reference
        /// members, including any in the base class, still point to the original's objects.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
