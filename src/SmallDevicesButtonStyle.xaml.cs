/*
 * Loads its XAML resource dictionary in the constructor and exposes one static shared instance for
 * reuse.
 */
using Microsoft.Maui.Controls;

namespace Evvilio
{
    public partial class SmallDevicesButtonStyle : ResourceDictionary
    {
        public SmallDevicesButtonStyle()
        {
            InitializeComponent();
        }

        public static SmallDevicesButtonStyle SharedInstance { get; } = new SmallDevicesButtonStyle();
    }
}
