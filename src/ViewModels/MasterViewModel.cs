using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// Base of the view models and bindable models: change notification, the busy flag and a loose
    /// Data slot that each view model fills with what its page shows.
    /// </summary>
    public abstract class MasterViewModel : ObservableObject
    {
        private bool isBusy;
        public bool IsBusy { get => isBusy; set => SetProperty(ref isBusy, value); }

        private object data;
        public object Data { get => data; set => SetProperty(ref data, value); }

        protected string propertyString([CallerMemberName] string propertyName = null)
        {
            return propertyName;
        }

        protected virtual Task ExecuteLoadItemsCommand()
        {
            return Task.CompletedTask;
        }
    }
}
