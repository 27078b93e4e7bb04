/*
 * Checks NtripGga.Build's GGA sentence text, and QualityFromFixType's mapping of MAVLink fix types
 * to NMEA quality digits, against fixed expected strings and values.
 */
using GcsX.Services;
using Xunit;

namespace GcsX.Tests;

public class NtripGgaTests
{
    [Fact]
    public void Build_WritesDegreesMinutesHemispheresAndChecksum()
    {
        var utc = new DateTime(2026, 1, 1, 12, 34, 56, 780, DateTimeKind.Utc);
        // 47.5° is written as 47 degrees and 30.00000 minutes, and 8.25° as 008 degrees and 15
        // minutes; the 780 ms appear as the .78 of the time field.
        Assert.Equal("$GPGGA,123456.78,4730.00000,N,00815.00000,E,4,12,0.9,500.0,M,0.0,M,,*52\r\n",
            NtripGga.Build(47.5, 8.25, 500, 4, 12, utc));
    }

    [Fact]
    public void Build_SouthWestAndSatellitesClampedToTwoDigits()
    {
        var utc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal("$GPGGA,000000.00,3330.00000,S,07030.00000,W,1,99,0.9,-5.5,M,0.0,M,,*70\r\n",
            NtripGga.Build(-33.5, -70.5, -5.5, 1, 150, utc));
    }

    [Fact]
    public void QualityFromFixType_MapsRtkFixedAndFloat()
    {
        // MAVLink counts RTK float before fixed; NMEA's digits are the other way round.
        Assert.Equal(4, NtripGga.QualityFromFixType(6));
        Assert.Equal(5, NtripGga.QualityFromFixType(5));
    }
}
