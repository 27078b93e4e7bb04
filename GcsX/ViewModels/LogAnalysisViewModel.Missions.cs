using System;
using System.Globalization;

namespace GcsX.ViewModels;

/// <summary>
/// View model for a single mission command extracted from a .bin log (CMD message).
/// Lat/Lon are already converted from the log's 1e7-degree storage to decimal degrees.
/// </summary>
public sealed class LogMissionItem
{
    public int Seq { get; init; }
    public ushort CommandId { get; init; }
    public byte Frame { get; init; }
    public double Lat { get; init; }
    public double Lon { get; init; }
    public double Alt { get; init; }
    public double P1 { get; init; }
    public double P2 { get; init; }
    public double P3 { get; init; }
    public double P4 { get; init; }

    /// <summary>Seq 0 is the home/takeoff location these logs use as the route anchor.</summary>
    public bool IsHome => Seq == 0;

    /// <summary>Excludes the (0,0) sentinel used for "none"/rally or non-positional commands.</summary>
    public bool HasPosition =>
        !(Lat == 0 && Lon == 0) && Math.Abs(Lat) <= 90 && Math.Abs(Lon) <= 180;

    public string SeqText => IsHome ? "H" : Seq.ToString(CultureInfo.InvariantCulture);
    public string CommandText => LogAnalysisViewModel.CommandLabel(CommandId);
    public string CoordText => HasPosition
        ? string.Format(CultureInfo.InvariantCulture, "{0:F7}, {1:F7}", Lat, Lon)
        : "—";
    /// <summary>
    /// Altitude is still shown for positionless commands that carry a non-zero altitude, such as a
    /// pure climb.
    /// </summary>
    public string AltText => HasPosition || Alt != 0
        ? string.Format(CultureInfo.InvariantCulture, "{0:F1} m ({1})", Alt, LogAnalysisViewModel.FrameLabel(Frame))
        : "—";
    /// <summary>
    /// Invariant culture keeps the dot decimal separator; 1.50 prints as "1.5" and 0 as "0".
    /// </summary>
    public string ParamText => string.Format(CultureInfo.InvariantCulture,
        "{0:0.###} / {1:0.###} / {2:0.###} / {3:0.###}", P1, P2, P3, P4);
}
