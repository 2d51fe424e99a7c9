/*
 * Race widget that hands its base constructor a factory wrapping the widget in a
 * CurrentTimeWidgetViewModel.
 */
using Evvilio.ViewModels;

namespace Evvilio.Views.Widgets;

public partial class CurrentTimeWidget
{
    public CurrentTimeWidget() : base(widget => new CurrentTimeWidgetViewModel(widget)) => InitializeComponent();
}
