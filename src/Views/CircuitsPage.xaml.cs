using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Evvilio.ViewModels;

namespace Evvilio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CircuitsPage : ContentPage
{
    /// <summary>
    /// Each page creates its own CircuitsViewModel; the XAML bindings Data, ListData, IsBusy and
    /// LoadItemsCommand resolve against it.
    /// </summary>
    public CircuitsPage()
	{
        // XAML initialization (build-generated)
        InitializeComponent();

        // Asignar el ViewModel para los datos
        BindingContext = new CircuitsViewModel(this);
        ItemsListView.ItemTemplate = new DataTemplate(CreateCircuitCell);
    }
}
