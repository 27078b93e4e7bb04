namespace GcsX.ViewModels;

/// <summary>
/// A single message shown at the current scrub position of a flight log.
/// </summary>
public class LogScrubMessage
{
    public LogScrubMessage(string time, string text, string color)
    {
        // No null checks, so callers must supply all three strings.
        Time = time;
        Text = text;
        Color = color;
    }

    public string Time { get; set; }

    public string Text { get; set; }

    /// <summary>
    /// Color has no setter and is fixed at construction, while Time and Text can be changed later.
    /// </summary>
    public string Color { get; }
}
