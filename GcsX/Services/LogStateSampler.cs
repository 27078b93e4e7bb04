/*
 * Turns a parsed log into vehicle snapshots at chosen timestamps for replay. TryCreate wraps the
 * log in a LogFieldMap once. It then scans the resolved attitude, position, GPS, CTUN, airspeed,
 * battery, mode, vibration and EKF series, plus the arm events, to find the overall time span. If
 * nothing carries data, or the span has zero length, it returns null. Every later query clamps the
 * requested time into that span. SampleAt reads each series with AtOrNull, falls back between
 * sources and converts units, while the message queries rely on the map's time-sorted message
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GcsX.Utils;

namespace GcsX.Services;

/// <summary>
/// Time-shifted snapshot of every field the replay cockpit/panes need, at one log timestamp.
/// All values are null when the source message/column isn't in the log — the UI shows "—".
/// </summary>
public sealed class LogVehicleState
{
    /// <summary>
    /// Cursor time after clamping into the sampler's span, so it may differ from the time that was
    /// requested.
    /// </summary>
    public double TimeS { get; init; }

    // attitude (degrees)
    public double? Roll { get; init; }
    public double? Pitch { get; init; }
    public double? Yaw { get; init; }
    // navigation / variometer
    public double? Latitude { get; init; }
    /// <summary>
    /// Latitude and longitude come from POS, or else from GPS, and are normalized to degrees
    /// because GPS stores degE7.
    /// </summary>
    public double? Longitude { get; init; }
    /// <summary>
    /// From POS relative altitude when logged, otherwise CTUN altitude.
    /// </summary>
    public double? AltitudeRelM { get; init; }   // relative to home
    /// <summary>
    /// POS altitude first, GPS altitude as the fallback.
    /// </summary>
    public double? AltitudeAmslM { get; init; }
    public double? GroundspeedMs { get; init; }
    /// <summary>
    /// Airspeed sensor value when logged, otherwise the TECS speed.
    /// </summary>
    public double? AirspeedMs { get; init; }
    /// <summary>
    /// Metres per second, obtained by dividing CTUN.CRt (cm/s) by 100.
    /// </summary>
    public double? ClimbRateMs { get; init; }
    // gps
    public int? GpsFix { get; init; }            // GPS.Status: 0 none / 1 nofix / 2 2D / 3 3D / 4 DGPS / 5 RTK float / 6 RTK fixed
    /// <summary>
    /// GPS satellite sample rounded to the nearest integer.
    /// </summary>
    public int? Satellites { get; init; }
    public double? Hdop { get; init; }
    // electrical
    public double? VoltageV { get; init; }
    public double? CurrentA { get; init; }
    public double? ConsumedMah { get; init; }
    // vibration & EKF
    public double? VibeX { get; init; }
    public double? VibeY { get; init; }
    public double? VibeZ { get; init; }
    /// <summary>
    /// Sum of whichever of the three clip counters have a sample; null only when none does.
    /// </summary>
    public double? ClipCount { get; init; }
    public double? EkfVelVar { get; init; }
    public double? EkfPosVar { get; init; }
    public double? EkfAltVar { get; init; }
    public double? EkfMagVar { get; init; }
    // rc channels (µs)
    public double? RcRollPwm { get; init; }
    /// <summary>
    /// Roll, pitch, throttle and yaw PWM come from RC input channels 1 to 4 in that fixed order.
    /// </summary>
    public double? RcPitchPwm { get; init; }
    public double? RcThrottlePwm { get; init; }
    public double? RcYawPwm { get; init; }
    // system
    public string? Mode { get; init; }
    /// <summary>
    /// Null when the log has no ARM/DISARM events; before the first event it is the opposite of
    /// that event's state.
    /// </summary>
    public bool? Armed { get; init; }

    // derived friendly strings
    public string? GpsFixLabel
    {
        get
        {
            // Codes outside the table still render, so a status of 7 becomes "Fix 7".
            return GpsFix switch
            {
                null => null,
                0 => "No GPS",
                1 => "No Fix",
                2 => "2D Fix",
                3 => "3D Fix",
                4 => "3D DGPS",
                5 => "RTK Float",
                6 => "RTK Fixed",
                _ => $"Fix {GpsFix}",
            };
        }
    }
}

/// <summary>Multi-series cursor sampler. Build once per opened log, query per tick.</summary>
public sealed class LogStateSampler
{
    /// <summary>
    /// Field map built once in TryCreate and shared by every query.
    /// </summary>
    public LogFieldMap Fields { get; }
    public double StartTimeS { get; }
    public double EndTimeS { get; }
    /// <summary>
    /// Clamped at zero, though TryCreate only builds samplers whose end is above their start.
    /// </summary>
    public double DurationSeconds => Math.Max(0, EndTimeS - StartTimeS);

    private LogStateSampler(LogFieldMap fields, double start, double end)
    {
        Fields = fields;
        StartTimeS = start;
        EndTimeS = end;
    }

    /// <summary>Returns null when the log carries no time-series fields at all (events-only .log).</summary>
    public static LogStateSampler? TryCreate(LogData log)
    {
        if (log == null) return null;
        var f = new LogFieldMap(log);
        // Sentinels: if no series has a sample, start stays MaxValue and the check below returns
        // null.
        double start = double.MaxValue, end = double.MinValue;
        // Widens the span to a series' first and last times; missing or empty series leave it
        // unchanged.
        void Extend(LogSeries? s)
        {
            if (s == null || s.Count == 0) return;
            start = Math.Min(start, s.FirstTime);
            end = Math.Max(end, s.LastTime);
        }
        // Only the series listed here set the span; samples in other series outside it are clamped
        // away by later queries.
        Extend(f.Roll); Extend(f.Pitch); Extend(f.Yaw);
        Extend(f.PosLat); Extend(f.PosAlt); Extend(f.PosRelAlt);
        Extend(f.GpsLat); Extend(f.GpsAlt); Extend(f.GpsSpeed); Extend(f.GpsSats);
        Extend(f.CtunAlt); Extend(f.CtunClimbCms);
        Extend(f.Airspeed); Extend(f.TecsSpeed);
        Extend(f.BatVolt); Extend(f.BatCurr);
        Extend(f.ModeNum);
        Extend(f.VibeX); Extend(f.VibeY); Extend(f.VibeZ);
        Extend(f.EkfVelVar); Extend(f.EkfPosVar); Extend(f.EkfAltVar); Extend(f.EkfMagVar);
        // Arm and disarm times also widen the span, so an arming before the first logged sample
        // stays reachable.
        foreach (var (time, _) in f.ArmEvents) { start = Math.Min(start, time); end = Math.Max(end, time); }
        // end <= start also rejects a log whose samples all share one timestamp, for example start
        // = end = 12.5.
        if (start == double.MaxValue || end <= start) return null;
        return new LogStateSampler(f, start, end);
    }

    public LogVehicleState SampleAt(double logTimeS)
    {
        // A request for 5 s on a log spanning 10 to 600 s samples at 10 s.
        var t = Math.Clamp(logTimeS, StartTimeS, EndTimeS);
        var f = Fields;
        // Each coordinate falls back separately, so latitude and longitude can come from different
        // sources when POS lacks one column.
        var lat = f.PosLat?.AtOrNull(t) ?? f.GpsLat?.AtOrNull(t);
        var lon = f.PosLon?.AtOrNull(t) ?? f.GpsLon?.AtOrNull(t);
        // Kept in cm/s here and converted to m/s when the state is built.
        var climbCms = f.CtunClimbCms?.AtOrNull(t);
        // clips are per-IMU-instance counters, so sum what's present.
        double? clipSum = null;
        // For example, Clip0 = 3, Clip1 absent and Clip2 = 1 give 4.
        foreach (var def in new[] { f.Clip0, f.Clip1, f.Clip2 })
        {
            var v = def?.AtOrNull(t);
            if (v.HasValue) clipSum = (clipSum ?? 0) + v.Value;
        }
        var statusRaw = f.GpsStatus?.AtOrNull(t);
        // Status samples are doubles, so they are rounded before the cast: 2.9999 becomes 3
        // instead of truncating to 2.
        int? fix = statusRaw.HasValue ? (int)Math.Round(statusRaw.Value) : null;
        var satsRaw = f.GpsSats?.AtOrNull(t);
        int? sats = satsRaw.HasValue ? (int)Math.Round(satsRaw.Value) : null;

        // RcIn always has 16 entries from ReadChannels, so indexes 0 to 3 stay in range even
        // without RCIN; absent channels give null.
        return new LogVehicleState
        {
            TimeS = t,
            Roll = f.Roll?.AtOrNull(t),
            Pitch = f.Pitch?.AtOrNull(t),
            Yaw = f.Yaw?.AtOrNull(t),
            Latitude = lat.HasValue ? LogFieldMap.ToDegrees(lat.Value) : null,
            Longitude = lon.HasValue ? LogFieldMap.ToDegrees(lon.Value) : null,
            AltitudeRelM = f.RelativeAltitude?.AtOrNull(t),
            AltitudeAmslM = f.PosAlt?.AtOrNull(t) ?? f.GpsAlt?.AtOrNull(t),
            GroundspeedMs = f.GpsSpeed?.AtOrNull(t),
            AirspeedMs = f.Airspeed?.AtOrNull(t) ?? f.TecsSpeed?.AtOrNull(t),
            ClimbRateMs = climbCms.HasValue ? climbCms.Value / 100.0 : null,
            GpsFix = fix,
            Satellites = sats,
            Hdop = f.GpsHdop?.AtOrNull(t),
            VoltageV = f.BatVolt?.AtOrNull(t),
            CurrentA = f.BatCurr?.AtOrNull(t),
            ConsumedMah = f.BatConsumed?.AtOrNull(t),
            VibeX = f.VibeX?.AtOrNull(t),
            VibeY = f.VibeY?.AtOrNull(t),
            VibeZ = f.VibeZ?.AtOrNull(t),
            ClipCount = clipSum,
            EkfVelVar = f.EkfVelVar?.AtOrNull(t),
            EkfPosVar = f.EkfPosVar?.AtOrNull(t),
            EkfAltVar = f.EkfAltVar?.AtOrNull(t),
            EkfMagVar = f.EkfMagVar?.AtOrNull(t),
            RcRollPwm = f.RcIn[0]?.AtOrNull(t),
            RcPitchPwm = f.RcIn[1]?.AtOrNull(t),
            RcThrottlePwm = f.RcIn[2]?.AtOrNull(t),
            RcYawPwm = f.RcIn[3]?.AtOrNull(t),
            Mode = f.ModeAt(t),
            Armed = f.ArmedAt(t),
        };
    }

    /// <summary>Most-recent messages at/before the cursor, newest first (for the banner stack).</summary>
    public IReadOnlyList<LogMessageEntry> MessagesUpTo(double logTimeS, int max)
    {
        var last = Fields.MessageIndexAt(Math.Clamp(logTimeS, StartTimeS, EndTimeS));
        // Returns an empty array when no message has been emitted yet or max is not positive.
        if (last < 0 || max <= 0) return Array.Empty<LogMessageEntry>();
        // With last = 9 and max = 3, first = 7, so entries 9, 8 and 7 are returned in that order.
        var first = Math.Max(0, last - max + 1);
        var result = new List<LogMessageEntry>(last - first + 1);
        for (var i = last; i >= first; i--) result.Add(Fields.Messages[i]);
        return result;
    }

    /// <summary>
    /// Same clamped lookup as MessagesUpTo without copying entries; -1 when the clamped cursor
    /// precedes every message.
    /// </summary>
    public int MessageIndexAt(double logTimeS) => Fields.MessageIndexAt(Math.Clamp(logTimeS, StartTimeS, EndTimeS));
}
