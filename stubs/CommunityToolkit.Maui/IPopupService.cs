// Stands in for CommunityToolkit.Maui (Core): IPopupService, the service that shows a popup for a view model.
// The app declares a field of this type and never assigns it; nothing here implements it.
using System.ComponentModel;

namespace CommunityToolkit.Maui.Core;

public interface IPopupService
{
    Task<object> ShowPopupAsync<TViewModel>(TViewModel viewModel, CancellationToken token = default) where TViewModel : INotifyPropertyChanged;
}
