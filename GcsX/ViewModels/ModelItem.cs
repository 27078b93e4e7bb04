namespace GcsX.ViewModels;

/// <summary>
/// Represents a Gemini AI model option in the UI dropdown.
/// </summary>
public class ModelItem
{
    /// <summary>
    /// Identifier of the model option, kept apart from the text shown in the dropdown.
    /// </summary>
    public string Id { get; set; } = string.Empty;        // e.g. "gemini-2.0-flash"
    public string DisplayName { get; set; } = string.Empty; // e.g. "Gemini 2.0 Flash"
    public string Description { get; set; } = string.Empty;
}
