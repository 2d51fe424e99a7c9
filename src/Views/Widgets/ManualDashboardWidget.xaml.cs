/*
 * Widget view with no code of its own beyond loading its markup layout.
 */
using Evvilio.Controls;
using Evvilio.Helper;
using Evvilio.ViewModels;
using Microsoft.Maui.Controls;

namespace Evvilio.Views.Widgets;

public partial class ManualDashboardWidget : ContentView, IWidget
{
	public ManualDashboardWidget()
	{
		InitializeComponent();
	}
}
