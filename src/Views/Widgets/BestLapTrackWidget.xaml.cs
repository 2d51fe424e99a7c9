namespace Evvilio.Views.Widgets;

public partial class BestLapTrackWidget
{
    public BestLapTrackWidget() => InitializeComponent();
}
