using System;

namespace GcsX.Services;

/// <summary>
/// RC channel PWM range (min/trim/max) instead of assuming the universal 1000/1500/2000.
/// </summary>
public readonly record struct RcChannelRange(int Min, int Trim, int Max)
{
    public static readonly RcChannelRange Default = new(1000, 1500, 2000);

    /// <summary>
    /// Rejects non-finite values, a range that's not RC-shaped at all (below 800/above 2200), or a
    /// window narrower than 200, falling back to 1000/1500/2000. A missing or non-finite trim
    /// becomes the midpoint; trim is clamped into [min, max].
    /// </summary>
    public static RcChannelRange FromParameters(float? min, float? trim, float? max)
    {
        if (min is not { } rawMin || max is not { } rawMax
            || !float.IsFinite(rawMin) || !float.IsFinite(rawMax))
            return Default;

        // Rounded before the range checks, so 799.6 passes as 800.
        int iMin = (int)MathF.Round(rawMin);
        int iMax = (int)MathF.Round(rawMax);
        // Example: min 1100, max 1250 is only 150 wide and falls back to Default.
        if (iMin < 800 || iMax > 2200 || iMax - iMin < 200)
            return Default;

        int iTrim = trim is { } rawTrim && float.IsFinite(rawTrim)
            ? (int)MathF.Round(rawTrim)
            : (iMin + iMax) / 2;

        // A trim outside the window is pulled to its nearest edge.
        return new RcChannelRange(iMin, Math.Clamp(iTrim, iMin, iMax), iMax);
    }

    /// <summary>
    /// The same range with trim moved to the midpoint of min and max.
    /// </summary>
    public RcChannelRange AsThrottle() => this with { Trim = (Min + Max) / 2 };
}
