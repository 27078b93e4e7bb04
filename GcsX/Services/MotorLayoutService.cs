/*
 * Looks up a flight-controller frame's motor arrangement by its class and type numbers in a JSON
 * asset that is read once, on first use, through a lazy field. If the asset is missing or fails to
 * parse, the data stays null and every lookup returns the null pair instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Platform;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// 모터맵 데이터(Assets/APMotorLayout.json)를 읽어
/// FRAME_CLASS·FRAME_TYPE로 프레임 모터 배치를 찾는다.
/// </summary>
public static class MotorLayoutService
{
    private class Root
    {
        public string? Version { get; set; }
        public Layout[]? layouts { get; set; }
    }

    private class Layout
    {
        public int Class { get; set; }
        public int Type { get; set; }
        public string? ClassName { get; set; }
        public string? TypeName { get; set; }
        public MotorInfo[]? motors { get; set; }
    }

    /// <summary>
    /// Lazy&lt;T&gt; runs LoadLayouts at most once and caches the result even when it is null, so a
    /// missing asset is never retried.
    /// </summary>
    private static readonly Lazy<Root?> _data = new(LoadLayouts);

    private static Root? LoadLayouts()
    {
        try
        {
            var uri = new System.Uri("avares://GcsX/Assets/APMotorLayout.json");
            if (!AssetLoader.Exists(uri)) return null;
            using var stream = AssetLoader.Open(uri);
            // Case-insensitive matching lets the lower-case properties layouts and motors bind as
            // well as the capitalised ones.
            return JsonSerializer.Deserialize<Root>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>요청한 프레임의 표시 이름과 모터 배치.</summary>
    public static (string FrameName, IReadOnlyList<MotorInfo> Motors) GetLayout(int frameClass, int frameType)
    {
        var root = _data.Value;
        var layout = root?.layouts?.FirstOrDefault(x => x.Class == frameClass && x.Type == frameType);
        // No matching layout, a null motor array and an empty one all land here, and both items of
        // the pair come back null.
        if (layout?.motors is not { Length: > 0 })
            return (null!, null!);

        var t = layout.TypeName;
        // For example, a TypeName of "default" or blank yields just the ClassName, while any other
        // TypeName gives "ClassName · TypeName".
        var name = string.IsNullOrWhiteSpace(t) || t == "default"
            ? layout.ClassName!
            : layout.ClassName + " · " + t;
        return (name, layout.motors);
    }
}
