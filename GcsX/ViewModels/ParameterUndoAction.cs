/*
 * Holds one parameter name with its values before and after an edit.
 */
namespace GcsX.ViewModels;

public class ParameterUndoAction
{
    public string Name { get; set; } = string.Empty;
    public float OldValue { get; set; }
    public float NewValue { get; set; }
}
