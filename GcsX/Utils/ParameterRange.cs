namespace GcsX.Utils;

/// <summary>
/// 파라미터 권장 범위 — 순수 함수.
/// ParameterMetadataStore에서 범위 판정/포맷 로직을 분리한다.
/// 입력 인자만으로 결과가 결정되며, 정적 상태를 변경하지 않는다.
/// </summary>
public static class ParameterRange
{
    /// <summary>최솟값/최댓값을 이용한 범위 판정. 둘 다 null이면 항상 범위 내.</summary>
    public static bool IsOutside(float value, float? min, float? max) =>
        (min is not null && value < min) || (max is not null && value > max);

    /// <summary>[min, max] 쌍을 표시 문자열로 변환.</summary>
    public static string Format(float? min, float? max)
    {
        // "0.####" keeps up to four decimals and drops trailing zeros: 0.5 shows "0.5", 1.23456
        // shows "1.2346".
        if (min is not null && max is not null) return $"{min.Value:0.####} ~ {max.Value:0.####}";
        if (min is not null) return $"≥ {min.Value:0.####}";
        if (max is not null) return $"≤ {max.Value:0.####}";
        // No bounds gives an empty string, not a placeholder.
        return string.Empty;
    }
}
