using Microsoft.Maui.Controls;

namespace Evvilio.Controls
{
    /// <summary>
    /// Holds a card and plays its entrance (fade in and grow) once the view is shown on screen.
    /// </summary>
    public class AnimatedView : ContentView
    {
        protected override void OnHandlerChanged()
        {
            base.OnHandlerChanged();
            if (Handler == null)
                return;
            Opacity = 0;
            Scale = 0.8;
            this.FadeTo(1, 300, Easing.SinOut);
            this.ScaleTo(1, 300, Easing.SinOut);
        }
    }
}
