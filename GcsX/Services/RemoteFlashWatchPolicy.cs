using GcsX.Models;

namespace GcsX.Services;


/// <summary>
/// The host's watch policy for an in-flight remote flash — when persistent poll
/// failure or an overlong watch must end the attempt, whether the board is down for
/// a flash, and whether the tracked transfer has been superseded.  A focused static
/// type so the logic can be unit-tested without a viewmodel.
/// </summary>
public static class RemoteFlashWatchPolicy
{
    /// <summary>
    /// Absolute backstop for watching a remote flash.  The regular bound is
    /// liveness-based via <see cref="MaxConsecutivePollErrors"/>.
    /// </summary>
    public static readonly TimeSpan WatchTimeout = TimeSpan.FromMinutes(30);

    /// <summary>How often <c>/api/firmware/status</c> is polled during a real flash.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The host's own worst-case settle bound for a held transfer.  When the host has
    /// no live staging request and a held transfer persists past this since first
    /// observed held, the host stops holding.
    /// </summary>
    public static readonly TimeSpan HoldSettleMax = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Consecutive-poll-error cap: this many back-to-back poll failures end a tracked
    /// remote flash with a <see cref="RemoteWatchStop.RelayUnreachable"/> stop.
    /// </summary>
    public const int MaxConsecutivePollErrors = 30;

    /// <summary>
    /// The watch termination condition, as a pure function: stop on a backstop
    /// timeout (the reachable-but-stuck bound) or consecutive poll failures (the
    /// unreachable bound).
    /// </summary>
    public static RemoteWatchStop Evaluate(TimeSpan elapsed, int consecutivePollErrors)
    {
        // Strictly greater: at exactly 30 minutes the watch continues. Timeout takes precedence
        // when both limits are hit.
        if (elapsed > WatchTimeout) return RemoteWatchStop.Timeout;
        // At the 2 s poll interval, 30 straight failures are about a minute of unreachable relay,
        // far sooner than the 30-minute backstop.
        if (consecutivePollErrors >= MaxConsecutivePollErrors) return RemoteWatchStop.RelayUnreachable;
        return RemoteWatchStop.None;
    }

    /// <summary>
    /// <c>true</c> only when the relay reports the phone board's transfer actually
    /// active (<c>State == "flashing"</c> AND <c>Phase != "idle"</c>).  A null status,
    /// an idle/done/failed transfer, or a blank or unrecognized state all yield
    /// <c>false</c>.
    /// </summary>
    public static bool IsBoardDownForFlash(RelayFirmwareStatus? fw)
        => fw != null && fw.State == "flashing" && fw.Phase != "idle";

    /// <summary>
    /// Whether the phone's current transfer belongs to someone else.
    /// </summary>
    /// <param name="ourTransferId">The tracked/adopted transfer id (the one being watched).</param>
    /// <param name="fw">The phone's CURRENT firmware status from the latest poll.</param>
    /// <returns>
    /// <c>true</c> iff both our own id and the phone's current transfer id are present
    /// and they differ.  With no id of our own, or an absent/blank id in the status,
    /// there is nothing to compare and the result is <c>false</c>.
    /// </returns>
    public static bool IsSupersededBy(string? ourTransferId, RelayFirmwareStatus? fw)
    {
        // Both ids are trimmed and compared ordinally, so surrounding whitespace never counts as a
        // different transfer, but case does.
        if (string.IsNullOrWhiteSpace(ourTransferId)) return false;             // we own nothing: nothing to supersede
        // Null-conditional covers a null status. After this check, fw and its TransferId are known
        // non-null for the comparison below.
        if (string.IsNullOrWhiteSpace(fw?.TransferId)) return false;            // no id to compare
        return !string.Equals(ourTransferId.Trim(), fw.TransferId.Trim(), StringComparison.Ordinal);
    }
}
