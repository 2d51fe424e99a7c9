/*
 * Race widget that hands its base constructor a factory wrapping the widget in a
 * BestLapTrackWidgetViewModel.
 */
using Evvilio.ViewModels;

namespace Evvilio.Views.Widgets;

public partial class BestLapTrackWidget
{
    public BestLapTrackWidget() : base(widget => new BestLapTrackWidgetViewModel(widget)) => InitializeComponent();
}
