/*
 * Code-behind for the flyout page, whose constructor only loads its XAML layout.
 */
using Evvilio.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Xaml;
namespace Evvilio
{
    public partial class FlyOut : FlyoutPage
    {
        public FlyOut()
        {
            InitializeComponent();
        }
    }
}
