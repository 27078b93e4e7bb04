using System;

namespace GcsX.Utils;

/// <summary>
/// 요청한 파라미터 값과 FC가 돌려준 값을 대조한다.
///
/// MAVLink PARAM_VALUE는 모든 종류의 파라미터 값을 단일 정밀도 real_float로 담기 때문에,
/// 요청 시점에도 이미 float로 깎인다. 따라서 "정확히 같다"는 비교는 틀린 판정이다.
/// <para/>
/// 실수형은 차이가 <see cref="AbsoluteFloor"/> 이하이거나,
/// 두 값 중 큰 절댓값에 <see cref="RelativeTolerance"/>를 곱한 대역 이내이면 같은 값으로 본다.
/// 정수형은 반올림한 값끼리 비교하되, 요청 값의 소수부가 <see cref="IntegerSlack"/>보다 크면 불일치다.
/// </summary>
public static class ParameterEchoCheck
{
    /// <summary>요청 시점에 float로 이미 반올림되므로 상대 항에 붙는 여유.</summary>
    public const double RelativeTolerance = 1e-5;

    /// <summary>0 부근의 비교용 절대 하한.</summary>
    public const double AbsoluteFloor = 1e-6;

    /// <summary>정수형 파라미터의 부동소수점 잔차 흡수 여유.</summary>
    public const double IntegerSlack = 1e-4;

    /// <summary>요청 값과 돌려받은 값이 같은가. NaN이 섞이면 항상 다름.</summary>
    public static bool Matches(float requested, float echoed, bool isInteger)
    {
        if (float.IsNaN(requested) || float.IsNaN(echoed)) return false;

        if (isInteger)
        {
            // 정수형에 소수부가 있으면, 요청을 소수 없이는 표현할 수 없다는 뜻이다.
            double req = requested;
            double rounded = Math.Round(req);
            // A request of 2.5 fails here instead of rounding to a whole number.
            if (Math.Abs(req - rounded) > IntegerSlack) return false;
            // Echoed is rounded separately, so an echo of 2.4 matches a request of 2.
            return rounded == Math.Round((double)echoed);
        }

        double diff = Math.Abs((double)requested - echoed);
        // Near zero the relative band shrinks toward nothing, so a fixed floor decides instead.
        if (diff <= AbsoluteFloor) return true;
        // The larger magnitude sets the band. For 1000 vs 1000.009, the diff of about 0.009 is
        // within about 0.01, so they match.
        double scale = Math.Max(Math.Abs((double)requested), Math.Abs((double)echoed));
        return diff <= RelativeTolerance * scale;
    }
}
