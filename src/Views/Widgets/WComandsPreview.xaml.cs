/*
 * Content view that only loads its markup layout and does not implement IWidget.
 */
using Microsoft.Maui.Controls;

namespace Evvilio.Views.Widgets;

public partial class WComandsPreview : ContentView
{
    public WComandsPreview()
    {
        InitializeComponent();
    }
}
