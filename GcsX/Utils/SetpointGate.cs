using System;

namespace GcsX.Utils;

/// <summary>
/// Rate-limits setpoint emissions: only the most recently submitted value is kept, and it is
/// released at most once per interval (<see cref="GimbalControl.SetpointInterval"/> for the
/// gimbal controls).
///
/// <para>
/// The final submitted value is never dropped, only delayed until its slot. Between updates the
/// last emission stays put — the gimbal simply points where it was last told.
/// </para>
/// </summary>
public sealed class SetpointGate<T>
{
    private readonly TimeSpan _interval;
    /// <summary>
    /// Only meaningful while _hasPending is true; it is reset to default so a taken value is not
    /// held.
    /// </summary>
    private T _pending = default!;
    private bool _hasPending;
    /// <summary>
    /// MinValue makes the first pending value go out on the first TryTake, with no wait.
    /// </summary>
    private DateTime _lastSentUtc = DateTime.MinValue;

    public SetpointGate(TimeSpan interval) => _interval = interval;

    /// <summary>Whether a submitted value is still waiting for its emission slot.</summary>
    public bool HasPending => _hasPending;

    /// <summary>Keeps only the most recent request; intermediate ones never reach the wire.</summary>
    public void Submit(T value)
    {
        _pending = value;
        _hasPending = true;
    }

    /// <summary>
    /// Releases the pending value when the emission interval has elapsed. Call it on every
    /// tick — continuous submits during the window must not defer their slot.
    /// </summary>
    public bool TryTake(DateTime nowUtc, out T value)
    {
        // The check runs against the time of the last actual emission, not the last submit, so a
        // steady stream of submits still gets a slot every interval.
        if (!_hasPending || nowUtc - _lastSentUtc < _interval)
        {
            value = default!;
            return false;
        }
        value = _pending;
        _pending = default!;
        _hasPending = false;
        // The clock moves only on a successful take; failed calls leave the slot timing alone.
        _lastSentUtc = nowUtc;
        return true;
    }

    /// <summary>
    /// Releases the pending value immediately, resetting the interval clock — for emissions
    /// that must not wait behind a recent one.
    /// </summary>
    public bool TakeNow(DateTime nowUtc, out T value)
    {
        // With MinValue the interval check always passes, so this returns false only when nothing
        // is pending.
        _lastSentUtc = DateTime.MinValue;
        return TryTake(nowUtc, out value);
    }

    /// <summary>Drops a pending value, e.g. when tracking is disabled so a stale goto cannot fire.</summary>
    public void Clear()
    {
        _pending = default!;
        // Keeping the send time means a submit right after Clear still waits out the rest of the
        // current interval.
        _hasPending = false; // Don't reset _lastSentUtc so we remember a real frame has gone out.
    }
}
