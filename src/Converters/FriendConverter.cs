/*
 * Turns a boolean into a color for display: green when true and dark gray when false.
 */
using Microsoft.Maui.Controls;



namespace Evvilio.Converters;

public class FriendConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter,System.Globalization.CultureInfo culture)
    {
        // The unboxing cast throws on a null or non-boolean value, so the binding must supply a
        // bool.
        if ((Boolean)value)
        {
            return Color.FromHex("#2ecc71");            
        }
        else {
            return Color.FromHex("#27282f");            
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return true ;
    }
}
