namespace GcsX.Utils;

/// <summary>
/// Holds back a change of alarm level until the new raw level has lasted holdMs without
/// interruption, so a brief dip (e.g. voltage sag under load) neither raises nor clears an alarm.
/// </summary>
public sealed class LevelDebouncer
{
    private readonly long _holdMs;
    private int _pending;
    private long _pendingSinceMs;
    private bool _hasPending;

    public LevelDebouncer(long holdMs)
    {
        _holdMs = holdMs;
    }

    /// <summary>The level last confirmed; 0 until a raw level has held.</summary>
    public int Stable { get; private set; }

    /// <summary>Feeds one raw reading taken at nowMs and returns the level to display.</summary>
    public int Update(int raw, long nowMs)
    {
        if (raw == Stable)
        {
            _hasPending = false;
            return Stable;
        }
        if (!_hasPending || raw != _pending)
        {
            _pending = raw;
            _pendingSinceMs = nowMs;
            _hasPending = true;
        }
        if (nowMs - _pendingSinceMs >= _holdMs)
        {
            Stable = raw;
            _hasPending = false;
        }
        return Stable;
    }

    public void Reset()
    {
        Stable = 0;
        _hasPending = false;
    }
}
