/*
 * Checks the DataFlash log tools against the sample files in the Data folder. The parse test runs
 * on both the binary and text forms of one flight and expects the same modes, messages, events,
 * start time and series. Other tests check that text rows use invariant numbers whatever the
 * current culture, that binary-to-text conversion reproduces flight.log line for line, and that
 * the GPS series export to KML and GPX.
 */
using GcsX.Utils;
using GcsX.ViewModels;
using Xunit;

namespace GcsX.Tests;

public class LogParserTests
{
    private static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>
    /// Single throws unless exactly one group and one field carry the names, so a duplicate or
    /// missing series fails loudly.
    /// </summary>
    private static LogFieldData Field(LogData log, string group, string field)
        => log.Groups.Single(g => g.Name == group).Fields.Single(f => f.Name == field);

    [Theory]
    [InlineData("flight.bin")]
    [InlineData("flight.log")]
    public void ParseLogFile_GivesModesMessagesEventsAndSeries(string file)
    {
        var log = LogParser.ParseLogFile(DataPath(file));

        Assert.Equal(new[] { "STABILIZE", "LOITER" }, log.ModeChanges.Select(m => m.Mode).ToArray());
        // The LOITER switch must fall 15 s into the log, to three decimal places.
        Assert.Equal(15.0, log.ModeChanges[1].Time, 3);
        Assert.Contains(log.TextMessages, m => m.Text.Contains("ArduCopter V4.5.7"));
        Assert.Contains(log.Events, e => e.IsError && e.Message.Contains("FAILSAFE_BATT"));
        Assert.Contains(log.Events, e => e.Message.Contains("ARMED"));
        Assert.Equal(new DateTime(2025, 1, 22, 11, 59, 32, DateTimeKind.Utc), log.LogStartDateTime.ToUniversalTime());

        // Every sample of each series, including those at the parser's chunk borders.
        var lat = Field(log, "GPS", "Lat");
        // 20 samples, with the last latitude at 37.5019, show that no sample is lost or doubled at
        // chunk borders.
        Assert.Equal(20, lat.Values.Count);
        Assert.Equal(37.5019, lat.Values[^1], 4);
        Assert.Equal(20, Field(log, "BAT", "Volt").Values.Count);
        Assert.Equal(20, Field(log, "ATT", "Roll").Values.Count);
        Assert.Contains(log.Rows, r => r.Type == "PARM" && r.Values.Any(v => v == "BATT_LOW_VOLT"));
    }

    [Fact]
    public void ParseLogFile_BinRowsUseInvariantNumbersOnACommaDecimalMachine()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, so a culture-dependent format would give "10,5"
        // where "10.5" is expected.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var log = LogParser.ParseLogFile(DataPath("flight.bin"));
            var row = log.Rows.First(r => r.Type == "PARM" && r.Values.Contains("BATT_LOW_VOLT"));
            Assert.Contains("10.5", row.Values);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task ConvertBinToLog_WritesEveryRecordAsText()
    {
        var output = Path.Combine(Path.GetTempPath(), $"gcsx-{Guid.NewGuid():N}.log");
        try
        {
            // The converter returns the number of records it could not decode; 0 means every
            // record became text.
            int undecoded = await DataFlashLogConverter.ConvertBinToLogAsync(DataPath("flight.bin"), output);
            Assert.Equal(0, undecoded);
            // Compares line by line with the text log, so order and number formatting must match
            // exactly.
            Assert.Equal(File.ReadAllLines(DataPath("flight.log")), File.ReadAllLines(output));
        }
        finally { File.Delete(output); }
    }

    [Fact]
    public void GpsTrack_ExportsAsKmlLonLatAndGpxWithTimes()
    {
        var log = LogParser.ParseLogFile(DataPath("flight.bin"));
        var lat = Field(log, "GPS", "Lat");
        var lng = Field(log, "GPS", "Lng").Values;
        var alt = Field(log, "GPS", "Alt").Values;
        // Builds one point per fix by zipping the Lat, Lng and Alt series by index, with times
        // taken from the latitude series.
        var path = lat.Values.Select((v, i) => new GeoPoint(v, lng[i], lat.Timestamps[i], alt[i])).ToList();

        var kml = FlightTrackExporter.ToKml(path, "flight & test");
        Assert.Contains("<name>flight &amp; test</name>", kml);
        // KML lists longitude first: the first fix, at 37.5 N 127 E and 50 m, becomes
        // "127,37.5,50".
        Assert.Contains("<coordinates>127,37.5,50 127.0001,37.5001,51 ", kml);

        // The times are the fixes' own GPS times: week 2350, 302400 s and 302419 s, less 18 leap seconds.
        var gpx = FlightTrackExporter.ToGpx(path, "flight", log.LogStartDateTime.ToUniversalTime());
        Assert.Contains("<trkpt lat=\"37.5\" lon=\"127\"><ele>50</ele><time>2025-01-22T11:59:42Z</time>", gpx);
        Assert.Contains("<time>2025-01-22T12:00:01Z</time>", gpx);
        // Splitting on "<trkpt" gives one more piece than there are points, so 21 pieces mean 20
        // track points.
        Assert.Equal(20, gpx.Split("<trkpt").Length - 1);
    }
}
