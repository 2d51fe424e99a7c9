/*
 * Describes a named widget profile with an active flag and a grid of elements; each element has a
 * type, a player number, a row and column, and spans.
 */
using Evvilio.Models;

namespace SyneDex.Entities
{
    public class Widget
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public List<WidgetElement> Elements { get; set; }

    }
    public class WidgetElement
    {
        public string ID { get; set; }
        public WidgetType Type { get; set; }
        public long Player { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public int RowSpan { get; set; }
        public int ColumnSpan { get; set; }
    }
}
