/*
 * Race widget that hands its base constructor a factory wrapping the widget in a
 * CurrentLapWidgetViewModel.
 */
using Evvilio.ViewModels;

namespace Evvilio.Views.Widgets;

public partial class CurrentLapWidget
{
    public CurrentLapWidget() : base(widget => new CurrentLapWidgetViewModel(widget)) => InitializeComponent();
}
