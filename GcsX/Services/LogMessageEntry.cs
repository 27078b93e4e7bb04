namespace GcsX.Services;

/// <summary>
/// One recorded message line from a log capture, at its time in seconds, flagged when it is an error.
/// </summary>
public sealed record LogMessageEntry(double Time, string Text, bool IsError);
