/*
 * Shows details for one circuit record by building a view model from it, starting its load
 * command, then binding the page to it.
 */
using Evvilio.Models.Database;
using Evvilio.ViewModels;

namespace Evvilio.Views;

public partial class CircuitsDetailPage : ContentPage
{
  CircuitDetailViewModel viewModel;

  public CircuitsDetailPage(CircuitDB data)
  {
    InitializeComponent();

    viewModel = new CircuitDetailViewModel(this, data);
    // Loading is started before the view model becomes the binding context.
    viewModel.LoadItemsCommand.Execute(null);

    BindingContext = viewModel;
  }

  private void Ellipse_Focused(object sender, FocusEventArgs e)
  {

  }
}
