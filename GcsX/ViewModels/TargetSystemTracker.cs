namespace GcsX.ViewModels;

/// <summary>
/// Outcome of comparing the autopilot system-id of the last HEARTBEAT with
/// the one of the previous HEARTBEAT in the same session.
/// </summary>
public enum TargetSystemChange
{
    /// <summary>First HEARTBEAT of the session — nothing to compare against.</summary>
    First,

    /// <summary>Same system id as before — normal operation.</summary>
    Same,

    /// <summary>System id differs from the previous HEARTBEAT.</summary>
    Changed
}

/// <summary>
/// Pure tracking of the autopilot system-id between HEARTBEATs.
/// </summary>
public static class TargetSystemTracker
{
    /// <summary>Classify the system-id of the current HEARTBEAT against the
    /// previous one of the same session (null = no heartbeat yet).</summary>
    public static TargetSystemChange Evaluate(int? previous, int current)
    {
        // A null previous id always yields First, whatever the current id is; callers reset it to
        // null to start a new session.
        if (previous is not { } prev)
            return TargetSystemChange.First;
        // Any difference counts as Changed, with no tolerance or ordering between ids.
        return prev == current
            ? TargetSystemChange.Same
            : TargetSystemChange.Changed;
    }
}
