// Stands in for Mopups (NuGet "Mopups"): the popup animation settings that the XAML sets (ScaleAnimation, MoveAnimationOptions).
// There is no screen here, so they are kept and nothing is animated.
using Mopups.Enums;
using Mopups.Interfaces;

namespace Mopups.Animations
{
    public class ScaleAnimation : IPopupAnimation
    {
        public MoveAnimationOptions PositionIn { get; set; }

        public MoveAnimationOptions PositionOut { get; set; }

        public double ScaleIn { get; set; } = 0.8;

        public double ScaleOut { get; set; } = 0.8;

        public uint DurationIn { get; set; } = 200;

        public uint DurationOut { get; set; } = 200;

        public Easing EasingIn { get; set; } = Easing.SinOut;

        public Easing EasingOut { get; set; } = Easing.SinIn;

        public bool HasBackgroundAnimation { get; set; } = true;
    }
}

namespace Mopups.Enums
{
    public enum MoveAnimationOptions
    {
        Center,
        Left,
        Right,
        Top,
        Bottom
    }
}

namespace Mopups.Interfaces
{
    public interface IPopupAnimation
    {
    }
}
