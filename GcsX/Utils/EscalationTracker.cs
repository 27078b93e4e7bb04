namespace GcsX.Utils;

/// <summary>
/// Remembers the last alert level (0 = no alert) so each new alert level is announced once.
/// </summary>
public sealed class EscalationTracker
{
    public int Level { get; private set; }

    /// <summary>
    /// Records level and returns true when it changed to a level above 0. A return to 0 is a
    /// recovery: it is recorded but not reported, so it is never announced as an alert.
    /// </summary>
    public bool Update(int level)
    {
        if (level == Level) return false;
        Level = level;
        return level > 0;
    }

    public void Reset() => Level = 0;
}
