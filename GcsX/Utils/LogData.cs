using System;
using System.Collections.Generic;

namespace GcsX.Utils;

/// <summary>Read-only view of a parsed log, consumed by the player window.</summary>
public class LogFieldData
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Paired index-for-index with Timestamps, so a value's time is at the same position in the
    /// other list.
    /// </summary>
    public List<double> Values { get; } = new();
    public List<double> Timestamps { get; } = new();
}

public class LogGroupData
{
    public string Name { get; set; } = string.Empty;
    public List<LogFieldData> Fields { get; } = new();
}

public class LogModeChangeItem
{
    public double Time { get; set; }
    /// <summary>
    /// Kept next to Time so a shifted playback time can still be traced back to the log's own
    /// timestamp.
    /// </summary>
    public double OriginalTime { get; set; }
    public string Mode { get; set; } = string.Empty;
}

public class LogTextMessageItem
{
    public double Time { get; set; }
    public string Text { get; set; } = string.Empty;
}

/// <summary>One log record as a table row: its position, message type and up to 12 cells.</summary>
public class LogRowItem
{
    public int Index { get; set; }
    public string Type { get; set; } = string.Empty;
    public string TimeText { get; set; } = string.Empty;
    public List<string> Values { get; } = new();
}

/// <summary>An EV (event) or ERR (error) record, placed on the time axis like LogModeChangeItem.</summary>
public class LogEventItem
{
    public double Time { get; set; }
    public double OriginalTime { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool IsError { get; set; }
}

public class LogData
{
    public List<LogGroupData> Groups { get; set; } = new();
    public List<LogRowItem> Rows { get; set; } = new();
    public List<LogEventItem> Events { get; set; } = new();
    public List<LogModeChangeItem> ModeChanges { get; set; } = new();
    public List<LogTextMessageItem> TextMessages { get; set; } = new();
    /// <summary>
    /// MinValue means no start time is known.
    /// </summary>
    public DateTime LogStartDateTime { get; set; } = DateTime.MinValue;
    /// <summary>
    /// Kept apart from LogStartDateTime, which defaults to MinValue, so whether an offset applies
    /// is a separate decision.
    /// </summary>
    public bool HasLogTimeOffset { get; set; }
}
