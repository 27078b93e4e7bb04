using System;
using System.Globalization;
using System.IO;

namespace GcsX.Services;

/// <summary>
/// Crash-loop guard for app_config.json. Each start writes a sentinel holding the number of starts
/// that have not yet completed; after three in a row the config is moved aside and the app starts
/// with defaults.
/// </summary>
public static class ConfigSafeBoot
{
    public const int QuarantineAfterFailures = 3;

    /// <summary>
    /// The count stored in the sentinel. The sentinel's existence already means one start did not
    /// complete, so unreadable content counts as 1.
    /// </summary>
    public static int ParseFailureCount(string sentinelText)
    {
        return int.TryParse(sentinelText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
            ? Math.Max(count, 0)
            : 1;
    }

    public static bool ShouldQuarantine(int failureCount) => failureCount >= QuarantineAfterFailures;

    /// <summary>
    /// app_config.crash.bak in dir, or, when that is taken, a name stamped with now (and a
    /// counter if that is taken too), so an earlier quarantined copy is never overwritten.
    /// </summary>
    public static string ChooseQuarantinePath(string dir, Func<string, bool> exists, DateTime now)
    {
        string path = Path.Combine(dir, "app_config.crash.bak");
        if (!exists(path)) return path;
        string stamp = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        path = Path.Combine(dir, $"app_config.crash.{stamp}.bak");
        for (int n = 2; exists(path); n++)
            path = Path.Combine(dir, $"app_config.crash.{stamp}-{n}.bak");
        return path;
    }

    public static string FormatSentinel(int failureCount) => failureCount.ToString(CultureInfo.InvariantCulture);
}
