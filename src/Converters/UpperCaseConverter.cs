using System.Globalization;

namespace Evvilio.Converters;

/// <summary>
/// The bound text in capitals, both ways (an entry's typed text reaches the view model as shown).
/// </summary>
public class UpperCaseConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value?.ToString().ToUpper(culture);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value?.ToString().ToUpper(culture);
    }
}
