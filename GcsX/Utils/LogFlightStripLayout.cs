using System;

namespace GcsX.Utils;

/// <summary>Vertical limits for the shared flight transport strip (log player + playback bars).</summary>
public static class LogFlightStripLayout
{
    /// <summary>
    /// Default total strip height == former single-row height == <see cref="MinHeight"/> — never
    /// less than the original row.
    /// </summary>
    public const double DefaultHeight = 130;
    /// <summary>== <see cref="DefaultHeight"/> == the single-row natural height (no control clipped).</summary>
    public const double MinHeight = 130;
    /// <summary>
    /// Any stored height above this is clamped down to 600.
    /// </summary>
    public const double MaxHeight = 600;

    /// <summary>Effective strip height for persisted values (0 / unset → default minimum).</summary>
    public static double Normalize(double stored)
    {
        // NaN, infinity, zero and negative values all count as unset and give the 130 default
        // rather than being clamped.
        if (double.IsNaN(stored) || double.IsInfinity(stored) || stored <= 0)
            return DefaultHeight;

        // For example, 90 becomes 130, 400 stays 400, and 900 becomes 600.
        return Math.Clamp(stored, MinHeight, MaxHeight);
    }

    /// <summary>
    /// Width floor for the resizable Messages column in the info panel (playback bar).
    /// The last ~3 MAVLink messages are pinned above the scrollable list, so the column
    /// must be wide enough for one digest line that does not clip horizontally — and it
    /// only ever grows to at most the whole strip, so cap it far above any real sidebar.
    /// </summary>
    public const double MinMessageWidth = 160;
    public const double MaxMessageWidth = 2000;

    /// <summary>Effective Messages width for a persisted value. 0 / unset = no resize yet
    /// (the column keeps its intrinsic layout width); a real drag clamps into the supported
    /// range so a stale or corrupted setting cannot collapse the column to zero.</summary>
    public static double NormalizeMessageWidth(double stored)
    {
        // Returning 0 here tells the caller no width has been set, so the column stays at its
        // natural width; this is different from clamping.
        if (double.IsNaN(stored) || double.IsInfinity(stored) || stored <= 0)
            return 0;

        // For example, 50 becomes 160 and 5000 becomes 2000.
        return Math.Clamp(stored, MinMessageWidth, MaxMessageWidth);
    }
}
