using System.Globalization;

namespace Evvilio.Converters;

/// <summary>
/// Whether the bound text equals the converter parameter.
/// </summary>
public class StringCompareConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value?.ToString() == parameter?.ToString();
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
