/*
 * Plain data holders: a preset bundles an id, name, description, icon and a name-to-value map of
 * parameter settings, and a diff item carries one parameter's current, preset and default values
 * along with display status strings.
 */
using System.Collections.Generic;

namespace GcsX.Services;

public class ParamPreset
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = "⚙️";
    public Dictionary<string, float> ParamValues { get; set; } = new();
}

public class ParamDiffItem
{
    public string ParamName { get; set; } = string.Empty;
    public string PropertyName { get; set; } = string.Empty;
    public float CurrentValue { get; set; }
    public float PresetValue { get; set; }
    public float DefaultValue { get; set; }
    public string StatusColor { get; set; } = "#34D399";
    public string StatusText { get; set; } = "동일함";
    public string DiffSummary { get; set; } = "0%";
}
