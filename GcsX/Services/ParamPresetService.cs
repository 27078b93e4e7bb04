/*
 * Holds three fixed tuning presets and compares one of them with the vehicle's current values,
 * producing one row per parameter the card can show. GenerateDiff pairs each preset parameter with
 * the card property mapped to it and takes the vehicle value, or the mapped default. It then marks
 * the row as an increase or decrease with a summary text.
 */
using System;
using System.Collections.Generic;

namespace GcsX.Services;

/// <summary>
/// Built-in tuning presets for the PID card, and the diff between a preset and the current values.
/// </summary>
public sealed class ParamPresetService
{
    /// <summary>
    /// One shared instance, so every caller sees the same preset list.
    /// </summary>
    public static ParamPresetService Instance { get; } = new();

    public IEnumerable<ParamPreset> Presets { get; } = new List<ParamPreset>
    {
        new()
        {
            // The default preset lists the full attitude set, while the other two change only
            // ATC_INPUT_TC and the three acceleration limits.
            Id = "default",
            Name = "⚙️ 기본값",
            Description = "ArduCopter 기본 자세 제어 값으로 되돌립니다.",
            ParamValues = new()
            {
                ["ATC_RAT_RLL_P"] = 0.135f, ["ATC_RAT_RLL_I"] = 0.135f, ["ATC_RAT_RLL_D"] = 0.0036f,
                ["ATC_RAT_PIT_P"] = 0.135f, ["ATC_RAT_PIT_I"] = 0.135f, ["ATC_RAT_PIT_D"] = 0.0036f,
                ["ATC_RAT_YAW_P"] = 0.3f, ["ATC_RAT_YAW_I"] = 0.02f, ["ATC_RAT_YAW_D"] = 0f,
                ["ATC_ANG_RLL_P"] = 4.5f, ["ATC_ANG_PIT_P"] = 4.5f, ["ATC_ANG_YAW_P"] = 4.5f,
                ["ATC_ACCEL_R_MAX"] = 110000f, ["ATC_ACCEL_P_MAX"] = 110000f, ["ATC_ACCEL_Y_MAX"] = 27000f,
                ["ATC_INPUT_TC"] = 0.15f,
            },
        },
        new()
        {
            Id = "smooth",
            Name = "🎥 부드러운 비행",
            Description = "조종 입력을 천천히 따르게 해 촬영용으로 부드럽게 움직입니다.",
            Icon = "🎥",
            ParamValues = new()
            {
                ["ATC_INPUT_TC"] = 0.3f,
                ["ATC_ACCEL_R_MAX"] = 60000f, ["ATC_ACCEL_P_MAX"] = 60000f, ["ATC_ACCEL_Y_MAX"] = 18000f,
            },
        },
        new()
        {
            Id = "crisp",
            Name = "🎯 민첩한 반응",
            Description = "조종 입력에 빠르게 반응합니다.",
            Icon = "🎯",
            ParamValues = new()
            {
                ["ATC_INPUT_TC"] = 0.1f,
                ["ATC_ACCEL_R_MAX"] = 150000f, ["ATC_ACCEL_P_MAX"] = 150000f, ["ATC_ACCEL_Y_MAX"] = 36000f,
            },
        },
    };

    /// <summary>
    /// One item per preset parameter that the card shows (map: card property → parameter name and
    /// default). The current value falls back to the default when the vehicle has not sent it.
    /// </summary>
    public List<ParamDiffItem> GenerateDiff(
        ParamPreset preset,
        Dictionary<string, float> currentValues,
        Dictionary<string, (string ParamName, float DefaultValue)> map)
    {
        var items = new List<ParamDiffItem>();
        foreach (var (paramName, presetValue) in preset.ParamValues)
        {
            // Linear search of map; a preset parameter with no mapped property gets no row, and
            // only the first matching property is used.
            foreach (var (property, info) in map)
            {
                if (info.ParamName != paramName) continue;
                float current = currentValues.TryGetValue(paramName, out var value) ? value : info.DefaultValue;
                var item = new ParamDiffItem
                {
                    ParamName = paramName,
                    PropertyName = property,
                    CurrentValue = current,
                    PresetValue = presetValue,
                    DefaultValue = info.DefaultValue,
                };
                // Differences up to 0.0001 count as equal, and such a row keeps its status fields
                // unset.
                if (Math.Abs(presetValue - current) > 0.0001f)
                {
                    bool up = presetValue > current;
                    item.StatusColor = up ? "#FBBF24" : "#60A5FA";
                    item.StatusText = up ? "증가" : "감소";
                    // A zero current value would divide by zero, so the summary shows both values
                    // instead; smooth's ATC_ACCEL_R_MAX against 110000 gives (60000 − 110000) /
                    // 110000 × 100 ≈ −45.5, shown as "-45%".
                    item.DiffSummary = current == 0f
                        ? $"{current:0.####} → {presetValue:0.####}"
                        : $"{(presetValue - current) / Math.Abs(current) * 100f:+0;-0}%";
                }
                items.Add(item);
                break;
            }
        }
        return items;
    }
}
