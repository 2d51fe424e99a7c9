/*
 * Pairs a widget profile with the action to take on it.
 */
namespace SyneDex.Entities
{
    public class WidgetEditAction
    {
        public Widget SelectedWidget { get; set; }
        public WidgetAction Action { get; set; }
    }
}
