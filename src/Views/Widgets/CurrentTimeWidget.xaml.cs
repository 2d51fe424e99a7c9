namespace Evvilio.Views.Widgets;

public partial class CurrentTimeWidget
{
    public CurrentTimeWidget() => InitializeComponent();
}
