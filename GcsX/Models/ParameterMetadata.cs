/*
 * Describes one parameter: text fields start empty rather than null, Options maps float values to
 * labels, and Bitmask maps int keys to labels.
 */
using System.Collections.Generic;

namespace GcsX.Models;

/// <summary>
/// 파라미터 메타데이터
/// </summary>
public class ParameterMetadata
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Units { get; set; } = string.Empty;
    public string Default { get; set; } = string.Empty;
    
    public Dictionary<float, string> Options { get; } = new();
    /// <summary>
    /// A null bound means no limit was set on that side.
    /// </summary>
    public float? RangeMin { get; set; }
    public float? RangeMax { get; set; }
    public bool IsReadOnly { get; set; }
    
    public Dictionary<int, string> Bitmask { get; } = new();
}
