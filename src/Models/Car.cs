using System.ComponentModel;
using System.Runtime.CompilerServices;
using Evvilio.Models.Database;
using SQLite;

namespace Evvilio.Models;

/// <summary>
/// A stored car as the lists show it (CarController.GetSyncList): the CarDB fields plus the
/// picture and the picker positions of the assignment and tuning pages, which are not stored.
/// </summary>
public class Car : CarDB, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    ImageSource imageSource;
    int assignedIndex, oldAssignedIndex, selectedPhantomIndex;

    [Ignore] public ImageSource ImageSource { get => imageSource; set => Set(ref imageSource, value); }
    [Ignore] public int AssignedIndex { get => assignedIndex; set => Set(ref assignedIndex, value); }
    [Ignore] public int OldAssignedIndex { get => oldAssignedIndex; set => Set(ref oldAssignedIndex, value); }
    [Ignore] public int SelectedPhantomIndex { get => selectedPhantomIndex; set => Set(ref selectedPhantomIndex, value); }
    /// <summary>The garage list's marks: linked to a slot, the colour of its controller, and missing from the unit's memory.</summary>
    [Ignore] public bool Linked { get; set; }
    [Ignore] public string controllerColor { get; set; }
    [Ignore] public bool NotFoundInMemory { get; set; }

    void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
