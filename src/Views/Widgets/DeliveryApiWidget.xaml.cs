/*
 * Widget view whose constructor only builds its layout from markup; the code here adds no
 * behavior.
 */
using Microsoft.Maui.Controls;
using Evvilio.ViewModels;
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.ListView.Helpers;

namespace Evvilio.Views.Widgets;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class DeliveryApiWidget : ContentView, IWidget
{
	public DeliveryApiWidget()
	{
		InitializeComponent();
	}
}
