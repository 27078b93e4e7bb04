using System.Collections.Generic;

namespace GcsX.ViewModels;

/// <summary>Parameter-tree view state saved per board in settings/{boardId}.json.</summary>
public sealed class BoardSettings
{
    public List<string> ExpandedPaths { get; set; } = new();
    public double ScrollPercent { get; set; }
    public string? SelectedParamName { get; set; }
}
