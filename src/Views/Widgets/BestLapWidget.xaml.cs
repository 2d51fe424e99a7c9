/*
 * Race widget that hands its base constructor a factory wrapping the widget in a
 * BestLapWidgetViewModel.
 */
using Evvilio.ViewModels;

namespace Evvilio.Views.Widgets;

public partial class BestLapWidget
{
    public BestLapWidget() : base(widget => new BestLapWidgetViewModel(widget)) => InitializeComponent();
}
