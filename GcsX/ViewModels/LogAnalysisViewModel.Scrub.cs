namespace GcsX.ViewModels;

/// <summary>
/// View model for one autopilot screen message ("SCR:" status lines or PreArm errors)
/// decoded from the flight's STATUSTEXT log messages — lets you scroll the whole flight's
/// status history and click a line to jump the playback to that moment.
/// </summary>
public sealed class LogScrubMessage
{
    public string Time { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public bool IsError { get; init; }
    /// <summary>
    /// Errors use the same red as Problem diagnostics so failures read alike across panels.
    /// </summary>
    public string Color => IsError ? "#FF4F5E" : "#B8BCC8";
}
