/*
 * Widget view whose constructor only loads the layout defined in its markup.
 */
using Evvilio.ViewModels;
using Microsoft.Maui.Controls;

namespace Evvilio.Views.Widgets;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LogWidget : ContentView, IWidget
{
	public LogWidget()
	{
		InitializeComponent();
	}

}
