/*
 * Turns a chosen ESC model's two limits into a list of parameter writes, checked against a
 * snapshot of parameters read from the vehicle. Build first scans output channels for a motor
 * function and emits their MIN/MAX writes, but only for names present in the snapshot. It then
 * adds the MOT_PWM and Q_M_PWM pairs where present. The returned Plan carries either the writes
 * plus warnings, or an error with empty lists. A static preset table supplies the models offered
 * to the caller.
 */
using System.Collections.Generic;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// ESC preset 적용.
///
///   - SERVO{ch}_MIN/MAX ← function이 모터(33~40, 82~85)인 출력 채널만.
///   - MOT_PWM_MIN/MAX
///   - Q_M_PWM_MIN/MAX
/// 파라미터가 현재 펌웨어에 없으면 조용히 skip.
/// </summary>
public static class EscPreset
{
    /// <summary>
    /// Result of Build: Error is non-null only when no motor channel could be written, and then
    /// Writes and Warnings are empty; otherwise Error is null and Writes keeps the order in which
    /// pairs were added.
    /// </summary>
    public sealed record Plan(
        IReadOnlyList<(string Name, float Value)> Writes,
        IReadOnlyList<string> Warnings,
        string? Error);

    /// <summary>function이 모터로 설정된 SERVOn_FUNCTION.</summary>
    private static bool IsMotorFunction(float f) =>
        (f >= 33 && f <= 40) || (f >= 82 && f <= 85);

    /// <summary>
    /// 프로젝트의 파라미터 스냅샷(= 조회 시점 펌웨어 기준)에서 Apply 쓰기 목록 산출.
    /// </summary>
    public static Plan Build(EscModel esc, IReadOnlyDictionary<string, float> p)
    {
        var writes = new List<(string, float)>();
        var warnings = new List<string>();

        // Only channels 1 through 32 are probed. A channel counts only if its FUNCTION is present
        // and in the motor ranges. MIN and MAX are added independently, so a channel lacking one
        // still gets the other.
        for (int ch = 1; ch <= 32; ch++)
        {
            if (p.TryGetValue($"SERVO{ch}_FUNCTION", out float f) && IsMotorFunction(f))
            {
                if (p.ContainsKey($"SERVO{ch}_MIN")) writes.Add(($"SERVO{ch}_MIN", esc.MinUs));
                if (p.ContainsKey($"SERVO{ch}_MAX")) writes.Add(($"SERVO{ch}_MAX", esc.MaxUs));
            }
        }

        // This check runs before the group writes are added, so a snapshot with MOT_PWM_MIN but no
        // motor channel still gets the error rather than a partial plan.
        if (writes.Count == 0)
            return new Plan(System.Array.Empty<(string, float)>(), System.Array.Empty<string>(),
                            "Motor 기능으로 설정된 출력 채널이 없습니다.");

        bool hasMain = false;
        // Both groups are tried, and hasMain becomes true if any of the four names exists; the
        // warning is added only when none of them is in the snapshot.
        foreach (var grp in new[] { "MOT_PWM", "Q_M_PWM" })
        {
            bool any = false;
            if (p.ContainsKey(grp + "_MIN")) { writes.Add((grp + "_MIN", esc.MinUs)); any = true; }
            if (p.ContainsKey(grp + "_MAX")) { writes.Add((grp + "_MAX", esc.MaxUs)); any = true; }
            hasMain |= any;
        }
        if (!hasMain)
            warnings.Add("MOT_PWM_MIN/MAX가 없어 출력 채널 범위만 설정합니다.");

        return new Plan(writes, warnings, null);
    }

    /// <summary>
    /// Preset table with a name and two numeric limits per entry, exposed as a read-only list;
    /// Build reads the limits through esc.MinUs and esc.MaxUs.
    /// </summary>
    public static IReadOnlyList<EscModel> Hobbywing { get; } = new[]
    {
        new EscModel("XRotor X6", 1100, 1940),
        new EscModel("XRotor X6 Plus", 1050, 1950),
        new EscModel("XRotor X6 Plus G2", 1050, 1950),
        new EscModel("XRotor X8", 1100, 1940),
        new EscModel("XRotor X8 G2", 1050, 1950),
        new EscModel("XRotor X9", 1100, 1940),
        new EscModel("XRotor X9 G2L", 1050, 1950),
        new EscModel("XRotor X9 Plus", 1050, 1950),
        new EscModel("XRotor X9 Plus G2L", 1050, 1950),
        new EscModel("XRotor X11 Max", 1050, 1950),
        new EscModel("XRotor X11 G2", 1050, 1950),
        new EscModel("XRotor X13", 1050, 1950),
        new EscModel("XRotor X13 G2", 1050, 1950),
        new EscModel("XRotor X15", 1050, 1950),
        new EscModel("XRotor P50M", 1100, 1940),
        new EscModel("XRotor P65M", 1100, 1940),
        new EscModel("XRotor H15MD", 1100, 1940),
        new EscModel("XRotor H15MD Plus", 1100, 1940),
        new EscModel("XRotor Pro H60A 14S FOC", 1100, 1940),
        new EscModel("XRotor Pro H100A 14S FOC", 1100, 1940),
        new EscModel("XRotor Pro H110A 14S FOC", 1100, 1940),
        new EscModel("XRotor Pro H110A 14S BLDC", 1100, 1940),
        new EscModel("XRotor Pro H130A 14S FOC", 1100, 1940),
        new EscModel("XRotor Pro H130A 14S BLDC", 1100, 1940),
        new EscModel("XRotor Pro H150A 24S FOC", 1100, 1940),
        new EscModel("XRotor Pro H200A 14S FOC", 1100, 1940),
        new EscModel("XRotor Pro H200A 14S BLDC", 1100, 1940),
        new EscModel("XRotor Pro H200A 24S FOC", 1100, 1940),
        new EscModel("XRotor Pro H200A 24S BLDC", 1100, 1940),
        new EscModel("XRotor Pro H300A 24S FOC G2", 1100, 1940),
        new EscModel("XRotor Pro H300A 24S BLDC G3", 1100, 1940),
    };
}
