/*
 * Optional translated parameter texts; any property may be null, and unlike ParameterMetadata,
 * Options and Bitmask use string keys.
 */
using System.Collections.Generic;

namespace GcsX.Models;

/// <summary>파라미터 번역 정보(DisplayName / Description / Options / Bitmask).</summary>
public class ParameterTranslation
{
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public Dictionary<string, string>? Options { get; set; }
    public Dictionary<string, string>? Bitmask { get; set; }
}
