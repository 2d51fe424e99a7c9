/*
 * Converts seconds counted from DateTime.MinValue to a DateTime, rounded to whole milliseconds.
 */
namespace Evvilio.Utils;

public static class DateUtils
{
    public static DateTime DateFromDouble(this double value)
    {
        DateTime dateTime = new DateTime();
        return dateTime.AddMilliseconds(Math.Round(value * 1000));
    }
}
