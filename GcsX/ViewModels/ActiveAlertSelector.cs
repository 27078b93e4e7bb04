using System.Collections.Generic;

namespace GcsX.ViewModels;

/// <summary>
/// One alert currently firing, with its text and severity.
/// </summary>
public readonly record struct ActiveAlertItem(string Text, int Severity);

/// <summary>
/// Picks what the header alert chip shows when several alerts fire at once: the single most
/// severe one, with " +N" appended when more than one is active.
/// </summary>
public static class ActiveAlertSelector
{
    /// <summary>
    /// <paramref name="alerts"/>: every alert currently firing. Returns the text to show and its
    /// severity — (null, 0) when nothing is firing. Severity ties favour the earlier alert.
    /// </summary>
    public static (string? Text, int Severity) Select(IReadOnlyList<ActiveAlertItem> alerts)
    {
        if (alerts.Count == 0) return (null, 0);

        // Strict greater-than keeps the first alert on severity ties.
        var index = 0;
        for (var i = 1; i < alerts.Count; i++)
            if (alerts[i].Severity > alerts[index].Severity) index = i;

        string text = alerts[index].Text;
        // The count covers every other alert, so three alerts show as "text +2".
        if (alerts.Count > 1) text += $" +{alerts.Count - 1}";
        return (text, alerts[index].Severity);
    }
}
