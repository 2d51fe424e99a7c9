namespace Evvilio.Views.Widgets;

public partial class WeatherWidget
{
    public WeatherWidget() => InitializeComponent();
}
