using System;
using System.Collections.Generic;

namespace GcsX.Services;

/// <summary>
/// One RC-channel mapping: which 1-based RC channel each stick drives, as read from the vehicle's
/// <c>RCMAP_ROLL/PITCH/THROTTLE/YAW</c> parameters.
/// </summary>
public sealed record RcMap(int Roll, int Pitch, int Throttle, int Yaw)
{
    public static readonly RcMap Default = new(1, 2, 3, 4);

    /// <summary>
    /// Validates and builds a map from the four <c>RCMAP_*</c> parameter values. Each value must be
    /// present, finite, within channels 1–8 and different from the others.
    /// </summary>
    public static bool TryCreate(float? roll, float? pitch, float? throttle, float? yaw, out RcMap map, out string error)
    {
        map = Default;
        error = "";
        var values = new[] { roll, pitch, throttle, yaw };
        var ch = new int[4];
        for (int i = 0; i < 4; i++)
        {
            if (values[i] is not { } v || !float.IsFinite(v))
            {
                error = "RCMAP_ROLL/PITCH/THROTTLE/YAW 파라미터를 읽지 못했습니다.";
                return false;
            }
            // Rounds so a stored 2.9999 still reads as channel 3; the range check runs on the
            // rounded value.
            ch[i] = (int)MathF.Round(v);
            if (ch[i] is < 1 or > 8)
            {
                error = $"RCMAP 채널 {ch[i]}은(는) 지원하지 않습니다 (1–8번만 조이스틱으로 오버라이드할 수 있습니다).";
                return false;
            }
        }
        // Duplicates are checked only after all four values passed, so a range error is reported
        // before a duplicate.
        for (int i = 0; i < 4; i++)
            for (int j = i + 1; j < 4; j++)
                if (ch[i] == ch[j])
                {
                    error = $"RCMAP 설정에서 채널 {ch[i]}이(가) 중복됩니다.";
                    return false;
                }
        map = new RcMap(ch[0], ch[1], ch[2], ch[3]);
        return true;
    }

    public override string ToString() => $"R{Roll} P{Pitch} T{Throttle} Y{Yaw}";
}

public readonly record struct JoystickEnableDecision(
    bool Allowed,
    string? Reason,
    ushort? ThrottleRampStart);

public static class JoystickMapping
{
    public const int PwmMin = 1000;
    public const int PwmTrim = 1500;
    public const int PwmMax = 2000;
    /// <summary>
    /// While armed, the throttle stick must be no more than this many µs above the throttle channel's
    /// configured minimum for the joystick to be enabled.
    /// </summary>
    public const int ThrottleLowMarginUs = 50;

    /// <summary>Raw value of one stick axis from an already-polled gamepad state, in -1..1 stick space.</summary>
    public static float AxisValue(GamepadState s, JoystickAxis axis) => axis switch
    {
        JoystickAxis.LeftX => s.LeftStickX,
        JoystickAxis.LeftY => s.LeftStickY,
        JoystickAxis.RightX => s.RightStickX,
        JoystickAxis.RightY => s.RightStickY,
        // Triggers read 0..1 — scaled here so a trigger behaves like another stick axis (-1..1).
        JoystickAxis.LeftTrigger => s.LeftTrigger * 2f - 1f,
        JoystickAxis.RightTrigger => s.RightTrigger * 2f - 1f,
        _ => 0f
    };

    /// <summary>
    /// Turns one axis value into a PWM command. <paramref name="deadzone"/> is the fraction of stick
    /// travel around center that reports exactly <paramref name="trim"/>; <paramref name="expo"/> blends
    /// between a linear (0) and a cubic (1) response. <paramref name="reverse"/> mirrors the axis before
    /// mapping.
    /// </summary>
    /// <remarks>
    /// The result is scaled separately above and below <paramref name="trim"/> and clamped to
    /// <paramref name="min"/>..<paramref name="max"/>.
    /// </remarks>
    public static ushort AxisToPwm(float value, float deadzone, float expo, bool reverse,
                                   int min = PwmMin, int trim = PwmTrim, int max = PwmMax)
    {
        float v = Math.Clamp(value, -1f, 1f);
        if (reverse) v = -v;
        // Capping at 0.9 keeps the divisor 1 - dz at least 0.1.
        float dz = Math.Clamp(deadzone, 0f, 0.9f);
        float mag = Math.Abs(v);
        // Rescales the travel outside the deadzone back to 0..1. Example: deadzone 0.1, stick 0.55
        // gives 0.5.
        v = mag <= dz ? 0f : Math.Sign(v) * (mag - dz) / (1f - dz);
        float e = Math.Clamp(expo, 0f, 1f);
        // Expo 1 with v 0.5 gives 0.125; both ends stay at -1, 0 and 1, so only the curve between
        // them changes.
        v = (1f - e) * v + e * v * v * v;
        // Each side uses its own span, so an off-center trim still reaches both min and max at
        // full deflection.
        float range = v >= 0f ? max - trim : trim - min;
        int pwm = Math.Clamp((int)MathF.Round(trim + v * range), min, max);
        return (ushort)pwm;
    }

    /// <summary>
    /// Maps a polled gamepad state + joystick config into the 18-slot RC override array the copter
    /// expects. Unused slots stay 0 (MAVLink's "no change on this channel"). Uses
    /// <see cref="RcMap.Default"/> and <see cref="RcChannelRange.Default"/>.
    /// </summary>
    public static ushort[] BuildOverride(GamepadState state, JoystickConfig config)
        => BuildOverride(state, config, RcMap.Default, null);

    /// <summary>
    /// <paramref name="ranges"/> is zero-based (<c>ranges[0]</c> = RC1); a channel number past its end
    /// falls back to <see cref="RcChannelRange.Default"/>. The throttle channel's range is passed through
    /// <c>AsThrottle()</c> before mapping.
    /// </summary>
    public static ushort[] BuildOverride(GamepadState state, JoystickConfig config, RcMap map,
                                         RcChannelRange[]? ranges)
    {
        var rc = new ushort[18];
        // Channel numbers are 1-based; the map must already be valid (1–8), or the index falls
        // outside the array.
        rc[map.Roll - 1] = Map(state, config, config.Roll, RangeFor(ranges, map.Roll));
        rc[map.Pitch - 1] = Map(state, config, config.Pitch, RangeFor(ranges, map.Pitch));
        rc[map.Throttle - 1] = Map(state, config, config.Throttle,
                                   RangeFor(ranges, map.Throttle).AsThrottle());
        rc[map.Yaw - 1] = Map(state, config, config.Yaw, RangeFor(ranges, map.Yaw));
        return rc;
    }

    private static RcChannelRange RangeFor(RcChannelRange[]? ranges, int channel)
        => ranges != null && channel - 1 < ranges.Length ? ranges[channel - 1] : RcChannelRange.Default;

    private static ushort Map(GamepadState state, JoystickConfig config, RcChannelBinding binding, RcChannelRange r)
        // 0 = this function's binding is unassigned — leave the channel untouched ("no change").
        => binding.Axis == JoystickAxis.None ? (ushort)0
                                             : AxisToPwm(AxisValue(state, binding.Axis), config.Deadzone, config.Expo,
                                                         binding.Reverse, r.Min, r.Trim, r.Max);

    /// <summary>
    /// Decides whether the joystick may be enabled: parameters must be loaded and the RCMAP valid; while
    /// armed with a live throttle stick, the stick must sit within <see cref="ThrottleLowMarginUs"/> of
    /// the throttle channel's minimum. In that armed case a plausible vehicle throttle PWM is returned
    /// as the start of the throttle ramp.
    /// </summary>
    public static JoystickEnableDecision EvaluateEnable(
        bool parametersLoaded,
        bool rcMapValid, string? rcMapError,
        bool armed, ushort throttleStickPwm, RcChannelRange throttleRange, ushort vehicleThrottlePwm)
    {
        if (!parametersLoaded)
            return new JoystickEnableDecision(false, "파라미터를 모두 받은 뒤에 활성화할 수 있습니다 (RCMAP·RC 보정값 필요).", null);
        if (!rcMapValid)
            return new JoystickEnableDecision(false, rcMapError ?? "RCMAP 설정이 올바르지 않습니다.", null);
        // A throttle stick value of 0 means the throttle is unbound, so there is no stick position
        // to check.
        if (throttleStickPwm == 0 || !armed)
            return new JoystickEnableDecision(true, null, null);
        // Example: throttle min 1100 allows a stick of at most 1150 µs.
        if (throttleStickPwm > throttleRange.Min + ThrottleLowMarginUs)
            return new JoystickEnableDecision(false,
                "기체가 시동 상태입니다. 스로틀 스틱을 최저로 내린 채로 활성화하세요.", null);
        // Seed the throttle ramp from the vehicle's own throttle when it reads a plausible PWM.
        bool vehicleThrottleSane = vehicleThrottlePwm is >= 800 and <= 2200;
        // Readings outside 800..2200 give no ramp start.
        return new JoystickEnableDecision(true, null, vehicleThrottleSane ? vehicleThrottlePwm : null);
    }

    /// <summary>
    /// Linear ramp from <paramref name="start"/> to <paramref name="target"/> over
    /// <paramref name="durationMs"/>; returns the target once the duration has elapsed or when the
    /// timing is invalid.
    /// </summary>
    public static ushort RampToward(ushort start, ushort target, double elapsedMs, double durationMs)
    {
        // A NaN elapsed time fails the finite check and jumps straight to the target.
        if (durationMs <= 0 || elapsedMs >= durationMs || !double.IsFinite(elapsedMs)) return target;
        // A negative elapsed time is treated as 0, so the ramp starts at start.
        double frac = Math.Max(0, elapsedMs) / durationMs;
        // Example: 1100 toward 1500, 250 of 1000 ms gives 1200.
        return (ushort)Math.Round(start + (target - start) * frac);
    }
}

/// <summary>
/// Verifies a joystick override against the copter's own echo of its RC channels. Each channel the
/// latest command sets is compared against the range of values sent for it over the recent history,
/// so a delayed echo is not mistaken for the copter doing something else.
/// </summary>
public sealed class OverrideEchoMonitor
{
    /// <summary>How far (µs) an echoed channel may lie outside the range of recently sent values.</summary>
    public const int ToleranceUs = 30;
    /// <summary>How far back (ms) sent commands are kept for comparison.</summary>
    public const long WindowMs = 1000;
    /// <summary>How long (ms) a mismatch has to persist before it is reported.</summary>
    public const long ReportAfterMs = 1500;

    private readonly Queue<(long Ms, ushort[] Frame)> _history = [];
    private long? _mismatchSince;
    private bool _reported;

    public void Reset()
    {
        _history.Clear();
        _mismatchSince = null;
        _reported = false;
    }

    public void RecordCommand(long nowMs, ushort[] frame)
    {
        _history.Enqueue((nowMs, frame));
        // Evicts by the newest command's time, so entries older than 1000 ms drop out only when
        // another command arrives.
        while (_history.Count > 0 && nowMs - _history.Peek().Ms > WindowMs)
            _history.Dequeue();
    }

    /// <returns><c>true</c> only once per session when the copter's channels persistently differ from what was sent.</returns>
    public bool OnVehicleChannels(long nowMs, ushort[] vehicle)
    {
        if (_history.Count == 0) return false;
        // Only channels the latest sent frame actually sets (non-zero) are checked, each against the
        // range of values sent for it across the kept history.
        ushort[]? latestSent = null;
        // The queue has no last-element accessor; the walk leaves the most recent frame in
        // latestSent. The history is non-empty here, so it is never null.
        foreach (var entry in _history) latestSent = entry.Frame;
        bool mismatch = false;
        // Only RC1–RC8 are compared; slots 9–18 of the override array are never checked against
        // the echo.
        for (int i = 0; i < latestSent!.Length && i < vehicle.Length && i < 8; i++)
        {
            if (latestSent[i] == 0) continue;   // a channel this command left alone — nothing to compare

            int sentMin = int.MaxValue, sentMax = int.MinValue;
            foreach (var entry in _history)
            {
                // A history frame that left this channel at 0 did not command it and must not
                // widen the range.
                if (entry.Frame[i] == 0) continue;
                sentMin = Math.Min(sentMin, entry.Frame[i]);
                sentMax = Math.Max(sentMax, entry.Frame[i]);
            }

            // Example: sent 1480 then 1520 within the window gives 1480..1520, so an echo from
            // 1450 to 1550 is accepted.
            if (vehicle[i] < sentMin - ToleranceUs || vehicle[i] > sentMax + ToleranceUs)
            {
                mismatch = true;
                break;
            }
        }
        if (!mismatch)
        {
            _mismatchSince = null;      // a matching echo clears it
            return false;
        }
        // The first mismatching echo starts the clock; later mismatches keep the original start,
        // so a report needs 1500 ms of unbroken mismatch.
        _mismatchSince ??= nowMs;
        // Once reported, the monitor stays silent until Reset, even if the echo recovers and
        // diverges again.
        if (_reported || nowMs - _mismatchSince.Value < ReportAfterMs) return false;
        _reported = true;
        return true;
    }
}

/// <summary>
/// Decides whether a silent link should be dropped. It is kept while silence is expected; once the
/// vehicle has been heard, it is kept while a vehicle packet or another vehicle heartbeat is recent and
/// dropped as stale otherwise; a link that never heard the vehicle is dropped after
/// <see cref="NeverAnsweredAfterSeconds"/>.
/// </summary>
public static class LinkSilencePolicy
{
    public const double StaleAfterSeconds = 5;
    public const double NeverAnsweredAfterSeconds = 15;

    public static LinkSilenceVerdict Evaluate(
        bool hasHeardVehicle,
        double secondsSinceVehiclePacket,
        double secondsSinceConnected,
        bool silenceExpected,
        double secondsSinceOtherVehicleHeartbeat = double.PositiveInfinity)
    {
        // Expected silence overrides all timers, even for a link that never heard the vehicle.
        if (silenceExpected) return LinkSilenceVerdict.Keep;
        if (hasHeardVehicle)
        {
            // A fresh vehicle packet or a fresh vehicle heartbeat from elsewhere keeps the link alive.
            if (secondsSinceVehiclePacket <= StaleAfterSeconds
                || secondsSinceOtherVehicleHeartbeat <= StaleAfterSeconds)
                return LinkSilenceVerdict.Keep;
            return LinkSilenceVerdict.DropStale;
        }
        // Exactly 15 s still keeps the link; only a longer silence drops it.
        return secondsSinceConnected > NeverAnsweredAfterSeconds
            ? LinkSilenceVerdict.DropNeverAnswered
            : LinkSilenceVerdict.Keep;
    }
}
