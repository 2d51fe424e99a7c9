using Microsoft.Maui.Controls;

namespace Evvilio.Controls
{
    /// <summary>
    /// Button that stays pressed-down (disabled) while its work runs, so it can't be sent twice.
    /// </summary>
    public class ButtonWithActivityIndicator : Button
    {
        public static readonly BindableProperty IsBusyProperty =
            BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(ButtonWithActivityIndicator), false,
                propertyChanged: (bindable, oldValue, newValue) => ((ButtonWithActivityIndicator)bindable).IsEnabled = !(bool)newValue);

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }
    }
}
