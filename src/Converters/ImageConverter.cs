using System.Globalization;

namespace Evvilio.Converters;

/// <summary>
/// A picture stored as base64 text to an image; no text gives no image.
/// </summary>
public class ImageConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string base64 || string.IsNullOrEmpty(base64))
            return null;
        byte[] bytes = System.Convert.FromBase64String(base64);
        return ImageSource.FromStream(() => new MemoryStream(bytes));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
