/*
 * Bindable tyre entry pairing an index, an enumTyre type and a lap count with an image for
 * display. Each of the four properties keeps a private backing field and routes writes through the
 * base class's SetProperty.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Maui.Controls;

using Evvilio.ViewModels;

namespace Evvilio.Models
{
    public class TyreType : MasterViewModel
    {

        private int index;
        public int Index 
        { 
            get => index;
            set => SetProperty(ref index, value, propertyString());
        }

        private ImageSource image;
        public ImageSource Image
        {
            get => image;
            set => SetProperty(ref image, value, propertyString());
        }

        private enumTyre type;
        public enumTyre Type
        {
            get => type;
            set => SetProperty(ref type, value, propertyString());
        }

        /// <summary>
        /// Plain int with no lower bound; nothing in this class rejects a negative count.
        /// </summary>
        private int laps;
        public int Laps
        {
            get => laps;
            set => SetProperty(ref laps, value, propertyString());
        }


        protected override Task ExecuteLoadItemsCommand()
        {
            return null;
        }
    }
}
