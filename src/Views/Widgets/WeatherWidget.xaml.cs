/*
 * Race widget that hands its base constructor a factory wrapping the widget in a
 * WeatherWidgetViewModel.
 */
using Evvilio.ViewModels;

namespace Evvilio.Views.Widgets;

public partial class WeatherWidget
{
    public WeatherWidget() : base(widget => new WeatherWidgetViewModel(widget)) => InitializeComponent();
}
