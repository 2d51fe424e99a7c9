/*
 * Hands a multi-binding all its bound values as one array; converting back is not supported.
 */
using System;



using Microsoft.Maui.Controls;

namespace Evvilio.Converters;

public class ArrayMultiValueConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Clone makes a shallow copy, so the target's array is separate from the binding's.
        return values.Clone();
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
