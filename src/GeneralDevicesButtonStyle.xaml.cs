using Microsoft.Maui.Controls;

namespace Evvilio
{
    public partial class GeneralDevicesButtonStyle : ResourceDictionary
    {
        public GeneralDevicesButtonStyle()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One copy, built on type initialization, shared by every screen.
        /// </summary>
        public static GeneralDevicesButtonStyle SharedInstance { get; } = new GeneralDevicesButtonStyle();
    }
}
