using CommunityToolkit.Mvvm.ComponentModel;
using Evvilio.Clases.Yeelight;

namespace Evvilio.Models
{
    /// <summary>A bulb in the lights lists: its stored effect for one event, or a bulb found by a scan.</summary>
    public class YeelightLight
    {
        public long ID { get; set; }
        public string InternalID { get; set; }
        public string Name { get; set; }
        public string Trigger { get; set; }
        public string EffectName { get; set; }
        public string Color { get; set; }
        public YeelightEffectEnum Effect { get; set; }
        public int Intensity { get; set; }
        public bool Connected { get; set; }
    }

    /// <summary>An event the lights can follow; the count of its lights is filled in after it is listed.</summary>
    public class YeelightEvent : ObservableObject
    {
        private int count;
        private string countFormat;

        public string Name { get; set; }
        public string Description { get; set; }
        public string Trigger { get; set; }
        public int Count { get => count; set => SetProperty(ref count, value); }
        public string CountFormat { get => countFormat; set => SetProperty(ref countFormat, value); }
    }

    public class YeelightEffect
    {
        public string Name { get; set; }
        public YeelightEffectEnum Effect { get; set; }
    }
}
