/*
 * Loads XAML-defined MAUI resources on construction and exposes one shared instance.
 */
using Microsoft.Maui.Controls;

namespace Evvilio
{
    public partial class GeneralDevicesStyle : ResourceDictionary
    {
        public GeneralDevicesStyle()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Created once, when the type initializes.
        /// </summary>
        public static GeneralDevicesStyle SharedInstance { get; } = new GeneralDevicesStyle();
    }
}
