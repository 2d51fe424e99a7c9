using Evvilio.Models;
using SyneDex.Entities;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// Base of the widget view models: the widget's id in its profile, the edit state and the delete
    /// command that asks WidgetMaster ("DELETE_WIDGET") to remove it.
    /// </summary>
    public abstract class WidgetBaseViewModel<T> : BaseViewModel<T>
    {
        public string WidgetID { get; set; }

        private bool isEditing;
        public bool IsEditing { get => isEditing; set => SetProperty(ref isEditing, value); }

        public Command DeleteCommand { get; }

        public WidgetBaseViewModel()
        {
            DeleteCommand = new Command(() => MessagingCenter.Send(new WidgetElement() { ID = WidgetID }, "DELETE_WIDGET"));
        }

        public virtual void Initialize(Race raceData, string ID, long DriverID = -1)
        {
            WidgetID = ID;
        }

        public virtual void Update()
        {
        }

        public virtual void Clear()
        {
        }

        public virtual void Edit()
        {
            IsEditing = true;
        }
    }
}
