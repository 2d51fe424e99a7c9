namespace Evvilio.Views.Widgets;

public partial class BestLapWidget
{
    public BestLapWidget() => InitializeComponent();
}
