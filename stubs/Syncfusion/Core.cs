// Stands in for Syncfusion.Maui.Core: SfChip (a tappable chip, here a MAUI Button) and SfAvatarView (a round picture), with the enums the XAML sets.
namespace Syncfusion.Maui.Core
{
    /// <summary>
    /// ShowCloseButton is only stored here. This Button draws no close icon, whereas Syncfusion's
    /// SfChip shows one when ShowCloseButton is true.
    /// </summary>
    public class SfChip : Button
    {
        public static readonly BindableProperty ShowCloseButtonProperty =
            BindableProperty.Create(nameof(ShowCloseButton), typeof(bool), typeof(SfChip), false);

        public static readonly BindableProperty ShowSelectionIndicatorProperty =
            BindableProperty.Create(nameof(ShowSelectionIndicator), typeof(bool), typeof(SfChip), false);

        public bool ShowCloseButton
        {
            get => (bool)GetValue(ShowCloseButtonProperty);
            set => SetValue(ShowCloseButtonProperty, value);
        }

        public bool ShowSelectionIndicator
        {
            get => (bool)GetValue(ShowSelectionIndicatorProperty);
            set => SetValue(ShowSelectionIndicatorProperty, value);
        }
    }

    /// <summary>
    /// SfAvatarView keeps its properties but has no drawing of its own, whereas Syncfusion's
    /// SfAvatarView shows ImageSource cut to AvatarShape with a Stroke border.
    /// </summary>
    public class SfAvatarView : View
    {
        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(SfAvatarView));

        public static readonly BindableProperty AspectProperty =
            BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(SfAvatarView), Aspect.AspectFit);

        public static readonly BindableProperty AvatarShapeProperty =
            BindableProperty.Create(nameof(AvatarShape), typeof(AvatarShape), typeof(SfAvatarView), AvatarShape.Square);

        public static readonly BindableProperty AvatarColorModeProperty =
            BindableProperty.Create(nameof(AvatarColorMode), typeof(AvatarColorMode), typeof(SfAvatarView), AvatarColorMode.Default);

        public static readonly BindableProperty StrokeProperty =
            BindableProperty.Create(nameof(Stroke), typeof(Brush), typeof(SfAvatarView));

        public static readonly BindableProperty StrokeThicknessProperty =
            BindableProperty.Create(nameof(StrokeThickness), typeof(double), typeof(SfAvatarView), 0.0);

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public Aspect Aspect
        {
            get => (Aspect)GetValue(AspectProperty);
            set => SetValue(AspectProperty, value);
        }

        public AvatarShape AvatarShape
        {
            get => (AvatarShape)GetValue(AvatarShapeProperty);
            set => SetValue(AvatarShapeProperty, value);
        }

        public AvatarColorMode AvatarColorMode
        {
            get => (AvatarColorMode)GetValue(AvatarColorModeProperty);
            set => SetValue(AvatarColorModeProperty, value);
        }

        public Brush Stroke
        {
            get => (Brush)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }
    }

    public enum AvatarShape
    {
        Square,
        Circle
    }

    public enum AvatarColorMode
    {
        Default,
        LightBackground,
        DarkBackground
    }
}
