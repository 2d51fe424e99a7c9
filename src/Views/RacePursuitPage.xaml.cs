/*
 * Defines a MAUI page whose constructor only builds the layout declared in its XAML.
 */
using Microsoft.Maui.Controls;
using Evvilio.Classes;
using Syncfusion.Maui.Core;
using Mopups.Services;
using Evvilio.Helper;
using Syncfusion.Maui.Buttons;
using Syncfusion.Maui.ListView;
using System.Timers;
using Plugin.Maui.Audio;

namespace Evvilio.Views;

public partial class RacePursuitPage : ContentPage
{
    public RacePursuitPage()
    {
        // Creates the XAML-declared elements; without this call the page would show no content.
        InitializeComponent();
    }
}
