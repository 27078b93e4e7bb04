namespace GcsX.ViewModels;

/// <summary>
/// Represents a thinking depth level option in the UI dropdown.
/// </summary>
public class ThinkingLevelItem
{
    /// <summary>
    /// Identifier of the depth option; DisplayName is only the label.
    /// </summary>
    public string Id { get; set; } = string.Empty;          // e.g. "low", "medium", "high"
    public string DisplayName { get; set; } = string.Empty; // e.g. "Think Low"
}
