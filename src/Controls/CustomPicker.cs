/*
 * A Picker that exposes the same underline color and thickness bindable properties as CustomEntry,
 * with the same defaults; unlike CustomEntry, its constructor adds no style class.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Evvilio.Controls
{
    public class CustomPicker : Picker
    {
        public static BindableProperty UnderlineColorProperty = BindableProperty.Create(
         propertyName: "UnderlineColor",
         returnType: typeof(Color),
         declaringType: typeof(CustomEntry),
         defaultValue: Color.FromArgb("#C13635"));

        public static BindableProperty UnderlineThicknessProperty = BindableProperty.Create(
           propertyName: "UnderlineThickness",
           returnType: typeof(int),
           declaringType: typeof(CustomEntry),
           defaultValue: 0);

        #region UnderlineColor
        public Color UnderlineColor
        {
            get { return (Color)GetValue(UnderlineColorProperty); }
            set { SetValue(UnderlineColorProperty, value); }
        }
        #endregion

        #region UnderlineThickness
        /// <summary>
        /// Typed as int, so a binding or style must supply a whole number; it stays 0 until one is
        /// set.
        /// </summary>
        public int UnderlineThickness
        {
            get { return (int)GetValue(UnderlineThicknessProperty); }
            set { SetValue(UnderlineThicknessProperty, value); }
        }
        #endregion

        /// <summary>
        /// Nothing is initialized here, so both properties keep their registered defaults until
        /// they are set.
        /// </summary>
        public CustomPicker()
        {

        }
    }
}
