namespace GcsX.ViewModels;

/// <summary>View model for one triage-checklist finding.</summary>
public sealed class LogDiagnosticItem
{
    public required string Category { get; init; }
    public required string Message { get; init; }
    public string Detail { get; init; } = "";
    public DiagnosticSeverity Severity { get; init; }

    /// <summary>
    /// Any severity not listed, including the all-clear value, falls to the check mark.
    /// </summary>
    public string Icon => Severity switch
    {
        DiagnosticSeverity.Problem => "⛔",   // no-entry
        DiagnosticSeverity.Warning => "⚠",       // warning
        DiagnosticSeverity.NoData => "—",         // em dash = n/a
        _ => "✅"                                   // check mark
    };

    /// <summary>
    /// Colours mirror the icon mapping one for one; keep both switches in step when adding a
    /// severity.
    /// </summary>
    public string Color => Severity switch
    {
        DiagnosticSeverity.Problem => "#FF4F5E",  // theme Red
        DiagnosticSeverity.Warning => "#FFB454",  // theme Orange
        DiagnosticSeverity.NoData => "#8A8A96",   // theme TextTertiary
        _ => "#33C481",                             // theme Green (all-clear)
    };
}
