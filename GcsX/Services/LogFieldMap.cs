using System;
using System.Collections.Generic;
using System.Linq;
using GcsX.Utils;

namespace GcsX.Services;

/// <summary>
/// Maps a loaded <see cref="LogData"/> onto canonical ArduPilot DataFlash fields so the
/// replay cockpit, map and charts can read "roll", "gps status", "battery voltage" without
/// caring which message / column a given firmware happens to use. Fields are resolved with
/// alias lists (e.g. GPS Lat vs PosLat) and each is an immutable time-series.
/// </summary>
public sealed class LogFieldMap
{
    /// <summary>
    /// Kept only so Group can search the groups after construction. The series built from it are
    /// fixed once the constructor returns.
    /// </summary>
    private readonly LogData _log;

    // ── Resolved series (null when the log doesn't carry that field) ────────────────────
    public LogSeries? Roll { get; }
    public LogSeries? Pitch { get; }
    public LogSeries? Yaw { get; }
    public LogSeries? PosLat { get; }   // degrees (POS.Lat is degrees already)
    public LogSeries? PosLon { get; }
    public LogSeries? PosAlt { get; }   // AMSL metres
    public LogSeries? PosRelAlt { get; }
    public LogSeries? GpsLat { get; }   // degE7 normally; normalized to degrees on read
    public LogSeries? GpsLon { get; }
    public LogSeries? GpsAlt { get; }
    public LogSeries? GpsStatus { get; }
    public LogSeries? GpsSats { get; }
    public LogSeries? GpsHdop { get; }
    public LogSeries? GpsSpeed { get; }   // m/s
    public LogSeries? GpsCourse { get; }  // degrees
    public LogSeries? CtunAlt { get; }    // CTUN relative altitude (m)
    public LogSeries? CtunClimbCms { get; } // total climb command (cm/s) — rate from altitude demand
    public LogSeries? Airspeed { get; }
    public LogSeries? TecsSpeed { get; }  // CAS targeted by TECS
    public LogSeries? BatVolt { get; }
    public LogSeries? BatCurr { get; }
    public LogSeries? BatConsumed { get; }
    public LogSeries? ModeNum { get; }
    public LogSeries? VibeX { get; }
    public LogSeries? VibeY { get; }
    public LogSeries? VibeZ { get; }
    public LogSeries? Clip0 { get; }
    public LogSeries? Clip1 { get; }
    public LogSeries? Clip2 { get; }
    public LogSeries? EkfVelVar { get; }
    public LogSeries? EkfPosVar { get; }
    public LogSeries? EkfAltVar { get; }
    public LogSeries? EkfMagVar { get; }
    public LogSeries?[] RcIn { get; }
    public LogSeries?[] RcOut { get; }

    /// <summary>All text messages + events, sorted by time, for overlays and the banner.</summary>
    public IReadOnlyList<LogMessageEntry> Messages { get; }
    /// <summary>ARM/DISARM timeline (time → armed).</summary>
    public IReadOnlyList<(double Time, bool Armed)> ArmEvents { get; }
    /// <summary>Ordered flight mode changes across the log.</summary>
    public IReadOnlyList<LogModeChangeItem> ModeChanges { get; }

    /// <summary>Vehicle type byte detected from the log (1=Plane, 2=Copter, 10=Rover) — drives the HUD symbol.</summary>
    public byte MavVehicleType { get; }
    /// <summary>Altitude preferred for the profile: GPS/POS relative if present, else CTUN.</summary>
    public LogSeries? RelativeAltitude => PosRelAlt ?? CtunAlt;

    public LogFieldMap(LogData log)
    {
        // A null log fails here, before any lookup, so the rest of the constructor can use it
        // freely.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        Roll = Field(Group("ATT"), "Roll");
        Pitch = Field(Group("ATT"), "Pitch");
        Yaw = Field(Group("ATT"), "Yaw");
        PosLat = Field(Group("POS"), "Lat");
        PosLon = Field(Group("POS"), "Lng", "Lon");
        PosAlt = Field(Group("POS"), "Alt");
        // RelHomeAlt is tried before RelOriginAlt. Whichever has samples first becomes the
        // relative altitude that RelativeAltitude prefers over CTUN.
        PosRelAlt = Field(Group("POS"), "RelHomeAlt", "RelOriginAlt");
        GpsLat = Field(Group("GPS"), "Lat");
        GpsLon = Field(Group("GPS"), "Lng", "Lon");
        GpsAlt = Field(Group("GPS"), "Alt");
        GpsStatus = Field(Group("GPS"), "Status", "Stat");
        GpsSats = Field(Group("GPS"), "NSats", "Sats");
        GpsHdop = Field(Group("GPS"), "HDop", "HDp");
        GpsSpeed = Field(Group("GPS"), "Spd");
        GpsCourse = Field(Group("GPS"), "GCrs", "Crs");

        var ctun = Group("CTUN");
        CtunAlt = Field(ctun, "Alt");
        CtunClimbCms = Field(ctun, "CRt");
        Airspeed = Field(Group("ARSP"), "Airspeed", "AS");
        TecsSpeed = Field(Group("TECS"), "sp");
        // One group serves all three battery fields. The first of BAT, CURR or POWR present in log
        // order wins, and the aliases are then tried inside that group only.
        var bat = Group("BAT", "CURR", "POWR");
        BatVolt = Field(bat, "Volt", "Volts", "V");
        BatCurr = Field(bat, "Curr", "Current", "C");
        BatConsumed = Field(bat, "CurrTot", "EnrgTot", "CurrTotal");
        ModeNum = Field(Group("MODE"), "ModeNum", "Mode");

        var vibe = Group("VIBE");
        VibeX = Field(vibe, "VibeX");
        VibeY = Field(vibe, "VibeY");
        VibeZ = Field(vibe, "VibeZ");
        // Clip0 falls back to a single "Clip" column, so the sampler's clip sum still gets one
        // term from logs without per-IMU columns.
        Clip0 = Field(vibe, "Clip0", "Clip");
        Clip1 = Field(vibe, "Clip1");
        Clip2 = Field(vibe, "Clip2");

        // XKF4 and NKF4 both map to the same four variance fields. Only the first group found in
        // the log is used.
        var ekf = Group("XKF4", "NKF4");
        EkfVelVar = Field(ekf, "SV");
        EkfPosVar = Field(ekf, "SP");
        EkfAltVar = Field(ekf, "SH");
        EkfMagVar = Field(ekf, "SM");

        // Always 16 slots, even when RCIN is absent, so callers can index channels 0–3 without
        // checking the array length.
        RcIn = ReadChannels(Group("RCIN"), 16);
        RcOut = ReadChannels(Group("RCOU"), 16);

        // events + messages (the parser already turned MSG/EV/ERR rows into these two lists)
        var msgs = new List<LogMessageEntry>();
        // Blank or whitespace-only texts are dropped so the banner never shows an empty line. Kept
        // texts are trimmed.
        foreach (var t in log.TextMessages ?? new List<LogTextMessageItem>())
            if (!string.IsNullOrWhiteSpace(t.Text)) msgs.Add(new LogMessageEntry(t.Time, t.Text.Trim(), IsError: false));
        foreach (var e in log.Events ?? new List<LogEventItem>())
            msgs.Add(new LogMessageEntry(e.Time, e.Message, e.IsError));
        // MessageIndexAt uses a binary search and relies on this ascending time order.
        msgs.Sort((a, b) => a.Time.CompareTo(b.Time));
        Messages = msgs;

        // The event text must match "ARMED" or "DISARMED" exactly, with case counted. Any other
        // spelling leaves the timeline empty and ArmedAt returns null.
        ArmEvents = (log.Events ?? new List<LogEventItem>())
            .Where(e => e.Message == "ARMED" || e.Message == "DISARMED")
            .OrderBy(e => e.Time).Select(e => (e.Time, Armed: e.Message == "ARMED")).ToArray();
        ModeChanges = (log.ModeChanges ?? new List<LogModeChangeItem>()).OrderBy(m => m.Time).ToArray();

        MavVehicleType = DetectVehicleType(log);
    }

    /// <summary>First DataFlash group (instance 0) with any of the given message names.</summary>
    public LogGroupData? Group(params string[] names) =>
        _log.Groups.FirstOrDefault(g => names.Any(n => g.Name.Equals(n, StringComparison.OrdinalIgnoreCase)
                                                       || g.Name.StartsWith(n + "[", StringComparison.OrdinalIgnoreCase)));

    /// <summary>First alias that yields a series with at least one sample.</summary>
    public static LogSeries? Field(LogGroupData? g, params string[] names)
    {
        if (g == null) return null;
        // The order of the aliases sets their priority. An alias that exists but has no samples is
        // skipped, so the next alias can still supply data.
        foreach (var n in names)
        {
            var f = g.Fields.FirstOrDefault(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
            if (f != null && f.Values.Count > 0) return new LogSeries(f);
        }
        return null;
    }

    private static LogSeries?[] ReadChannels(LogGroupData? group, int count)
    {
        var arr = new LogSeries?[count];
        if (group == null) return arr;
        for (var i = 0; i < count; i++)
            arr[i] = Field(group, $"C{i + 1}");
        return arr;
    }

    /// <summary>
    /// POS.Lat/Lng are stored in degrees already; GPS.Lat/Lng are degE7. Normalizes a raw value
    /// to degrees so both can feed the same map pin without double-converting.
    /// </summary>
    public static double ToDegrees(double v) => Math.Abs(v) > 180.0 ? v / 1e7 : v;

    /// <summary>Armed state at a given log time via the ARM/DISARM timeline.</summary>
    public bool? ArmedAt(double t)
    {
        if (ArmEvents.Count == 0) return null;
        bool? state = null;
        foreach (var (time, armed) in ArmEvents)
        {
            // Stops at the first event after t. Events at exactly t count, so the state flips on
            // the event's own timestamp.
            if (time > t) break;
            state = armed;
        }
        // With events [ARMED at 10 s], a query at 5 s returns false. No events at all gives null,
        // meaning unknown.
        return state ?? !ArmEvents[0].Armed; // before any event: assume opposite of the first event
    }

    public string? ModeAt(double t)
    {
        string? mode = null;
        // Returns null before the first mode change. Like ArmedAt, a change at exactly t is
        // already in effect.
        foreach (var m in ModeChanges) { if (m.Time > t) break; mode = m.Mode; }
        return mode;
    }

    /// <summary>Index of the message most recently emitted at/before <paramref name="t"/> (−1 if none) — for the message banner.</summary>
    public int MessageIndexAt(double t)
    {
        int lo = 0, hi = Messages.Count - 1, result = -1;
        while (lo <= hi)
        {
            // Finds the last index with Time <= t. If several messages share a timestamp, the
            // highest index wins, so all of them count as emitted.
            var mid = (lo + hi) >> 1;
            if (Messages[mid].Time <= t) { result = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return result;
    }

    private static byte DetectVehicleType(LogData log)
    {
        foreach (var row in log.Rows)
        {
            if (row.Type != "MSG") continue;
            foreach (var v in row.Values)
            {
                if (v.Contains("Copter", StringComparison.OrdinalIgnoreCase)) return 2;
                if (v.Contains("Plane", StringComparison.OrdinalIgnoreCase)) return 1;
                if (v.Contains("Rover", StringComparison.OrdinalIgnoreCase)) return 10;
            }
        }
        // With no MSG match, the log is treated as a Copter (2).
        return 2;
    }
}
