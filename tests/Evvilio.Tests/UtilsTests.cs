/*
 * Pins how DateUtils converts a seconds count into a DateTime, and how CarSoundUtil maps stored
 * sound numbers to sound names.
 */
using Evvilio.Utils;

namespace Evvilio.Tests;

public class UtilsTests
{
    [Fact]
    public void DateFromDouble_CountsSecondsFromYearOne()
    {
        // 86400 s is one day and 61.5 s is 1 min 1.5 s, giving January 2 of year 1 at
        // 00:01:01.500.
        DateTime date = DateUtils.DateFromDouble(86400 + 61.5);
        Assert.Equal(new DateTime(1, 1, 2, 0, 1, 1, 500), date);
    }

    [Fact]
    public void DateFromDouble_LapTimeKeepsItsExactMilliseconds()
    {
        Assert.Equal(new DateTime(1, 1, 1, 0, 0, 4, 300), DateUtils.DateFromDouble(4.3));
    }

    [Theory]
    [InlineData(2, "retro")]
    [InlineData(11, "cucarachaHorn")]
    [InlineData(0, "lap")]
    [InlineData(12, "lap")]
    public void ParseSound_MapsStoredNumberToSoundName(int sound, string name)
    {
        Assert.Equal(name, CarSoundUtil.ParseSound(sound));
    }
}
