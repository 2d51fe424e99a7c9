namespace Evvilio.Views.Widgets;

public partial class CurrentLapWidget
{
    public CurrentLapWidget() => InitializeComponent();
}
