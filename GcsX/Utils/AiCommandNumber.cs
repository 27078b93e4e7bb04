using System.Globalization;

namespace GcsX.Utils;

/// <summary>
/// AI 명령어의 단일 숫자 토큰 파싱.
/// 불변 문화권(InvariantCulture) 기준으로 부호, 소수점, 지수 표기("1e20")와 앞뒤 공백을 허용하고,
/// NaN/Infinity(또는 범위를 넘어 무한대가 되는 값)는 거부한다. 예외를 던지지 않는다.
/// </summary>
public static class AiCommandNumber
{
    // 부동소수 토큰 형식: [공백][부호] { 숫자[.숫자] | .숫자 } [ (e|E)[부호]숫자 ][공백]
    private const NumberStyles Style = NumberStyles.Float;

    /// <summary>
    /// 숫자 토큰을 double로. 성공: finite 값. 실패(형식 오류/NaN/Infinity/빈 문자열): false.
    /// </summary>
    public static bool TryParse(string? token, out double value)
    {
        // The out value is 0 on every failure path.
        value = 0;
        if (string.IsNullOrWhiteSpace(token))
            return false;
        // Float style allows leading and trailing whitespace, a sign, a decimal point and an
        // exponent, but no thousands separators; IsFinite rejects values that overflow to
        // infinity.
        return double.TryParse(token, Style, CultureInfo.InvariantCulture, out value)
               && double.IsFinite(value);
    }

    /// <summary>
    /// float 버전 — float 범위를 넘어 무한대가 되는 값과 NaN/Infinity를 거부한다.
    /// </summary>
    public static bool TryParse(string? token, out float value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(token))
            return false;
        // A value within double range but beyond float range, such as "1e40", parses to infinity
        // and is rejected here.
        return float.TryParse(token, Style, CultureInfo.InvariantCulture, out value)
               && float.IsFinite(value);
    }
}
