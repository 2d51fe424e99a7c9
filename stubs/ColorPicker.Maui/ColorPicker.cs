// Stands in for ColorPicker.Maui: ColorPicker, a colour wheel; picking a colour (PickedColor) raises PickedColorChanged.
namespace ColorPicker.Maui
{
    public class ColorPicker : ContentView
    {
        public static readonly BindableProperty PickedColorProperty =
            BindableProperty.Create(nameof(PickedColor), typeof(Color), typeof(ColorPicker), Colors.White,
                propertyChanged: (b, o, n) => ((ColorPicker)b).PickedColorChanged?.Invoke(b, new PickedColorChangedEventArgs((Color)n)));

        public event EventHandler<PickedColorChangedEventArgs> PickedColorChanged;

        public Color PickedColor
        {
            get => (Color)GetValue(PickedColorProperty);
            set => SetValue(PickedColorProperty, value);
        }
    }

    public class PickedColorChangedEventArgs : EventArgs
    {
        public PickedColorChangedEventArgs(Color newPickedColorValue)
        {
            NewPickedColorValue = newPickedColorValue;
        }

        public Color NewPickedColorValue { get; }
    }
}
