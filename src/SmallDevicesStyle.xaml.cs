/*
 * Loads its XAML resource dictionary on construction; SharedInstance holds one static copy for
 * reuse.
 */
using Microsoft.Maui.Controls;

namespace Evvilio
{
    public partial class SmallDevicesStyle : ResourceDictionary
    {
        public SmallDevicesStyle()
        {
            InitializeComponent();
        }

        public static SmallDevicesStyle SharedInstance { get; } = new SmallDevicesStyle();
    }
}
