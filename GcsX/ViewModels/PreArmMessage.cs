using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels;

/// <summary>
/// One deduplicated pre-arm rejection line: identical texts streaming in from
/// MAVLink STATUSTEXT collapse into one row with a repeat counter instead of
/// N copies.
/// </summary>
public partial class PreArmMessage : ObservableObject
{
    /// <summary>
    /// Starts at 1 because the constructor itself records the first occurrence.
    /// </summary>
    [ObservableProperty]
    private int _repeatCount = 1;

    [ObservableProperty]
    private string _lastSeenText;

    /// <summary>
    /// Times use local clock and seconds only, so repeats in the same second show the same
    /// last-seen text.
    /// </summary>
    public PreArmMessage(string text, byte severity)
    {
        Text = text;
        Severity = severity;
        FirstSeen = DateTime.Now;
        _lastSeenText = FirstSeen.ToString("HH:mm:ss");
    }

    public string Text { get; }
    public byte Severity { get; }
    public DateTime FirstSeen { get; }

    /// <summary>Record another identical rejection.</summary>
    public void NoteRepeat()
    {
        RepeatCount++;
        LastSeenText = DateTime.Now.ToString("HH:mm:ss");
    }
}
