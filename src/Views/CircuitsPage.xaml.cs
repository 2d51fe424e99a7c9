using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Evvilio.ViewModels;

namespace Evvilio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CircuitsPage : ContentPage
{
    /// <summary>
    /// Each page creates its own ViewModelBase; the XAML bindings Data, ListData, IsBusy and
    /// LoadItemsCommand resolve against its CircuitsViewModelWrite.
    /// </summary>
    public CircuitsPage()
	{
        // XAML initialization (build-generated)
        InitializeComponent();

        // Asignar el ViewModel para los datos
        BindingContext = new ViewModelBase().CircuitsViewModelWrite;
    }
}
