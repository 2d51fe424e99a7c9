/*
 * An Entry that carries an underline color and thickness as bindable properties and, when
 * constructed, tags itself with the "bottom-border" style class so that matching styles apply to
 * it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Evvilio.Controls
{
    public class CustomEntry : Entry
    {
        /// <summary>
        /// Defaults to a fixed color parsed from a hex ARGB string. The UnderlineColor wrapper,
        /// bindings and styles all share this one stored value.
        /// </summary>
        public static BindableProperty UnderlineColorProperty = BindableProperty.Create(
           propertyName: "UnderlineColor",
           returnType: typeof(Color),
           declaringType: typeof(CustomEntry),
           defaultValue: Color.FromArgb("#C13635"));

        /// <summary>
        /// Defaults to 0, so no thickness is set until a binding, style or caller assigns one.
        /// </summary>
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
        public int UnderlineThickness
        {
            get { return (int)GetValue(UnderlineThicknessProperty); }
            set { SetValue(UnderlineThicknessProperty, value); }
        }
        #endregion

        public CustomEntry()
        {
            #region Default Object Styling
            // Assigning a new list replaces any style classes present at this point, leaving only
            // "bottom-border".
            StyleClass = new List<string>() { "bottom-border" };
            #endregion

        }
    }
}
