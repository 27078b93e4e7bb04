using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using GcsX.ViewModels;

namespace GcsX.Converters;

/// <summary>
/// Maps a numeric RC option parameter to its dropdown entry and back.
/// </summary>
public class RcOptionConverter : IValueConverter
{
    /// <summary>
    /// Keys are not contiguous; a value absent from this list converts to null and the dropdown
    /// shows no selection.
    /// </summary>
    private static readonly RcOptionItem[] Options = new[]
    {
        new RcOptionItem(0, "Do Nothing"),
        new RcOptionItem(2, "Flip"),
        new RcOptionItem(3, "Simple Mode"),
        new RcOptionItem(4, "RTL"),
        new RcOptionItem(5, "Save Trim"),
        new RcOptionItem(7, "Save WP"),
        new RcOptionItem(9, "Camera Trigger"),
        new RcOptionItem(10, "RangeFinder"),
        new RcOptionItem(11, "Fence"),
        new RcOptionItem(13, "Super Simple Mode"),
        new RcOptionItem(14, "Acro Trainer"),
        new RcOptionItem(15, "Sprayer"),
        new RcOptionItem(17, "Auto"),
        new RcOptionItem(18, "Autotune"),
        new RcOptionItem(19, "EStop"),
        new RcOptionItem(21, "Parachute"),
        new RcOptionItem(23, "Wheel Brake"),
        new RcOptionItem(24, "Lift Start"),
        new RcOptionItem(26, "AttCon Feed Fwd"),
        new RcOptionItem(27, "AttCon Accel Lim"),
        new RcOptionItem(28, "Bleed Air"),
        new RcOptionItem(29, "Lost Coptr Sound"),
        new RcOptionItem(38, "Land"),
        new RcOptionItem(41, "Motor Emergency Stop"),
        new RcOptionItem(55, "Auto RTL"),
        new RcOptionItem(58, "Clear Waypoints"),
        new RcOptionItem(60, "Chute Release"),
        new RcOptionItem(61, "EKF Source Select"),
        new RcOptionItem(62, "Winch Enable"),
        new RcOptionItem(63, "Winch Control"),
        new RcOptionItem(65, "RC Override Enable"),
        new RcOptionItem(66, "User Flight Mode 1"),
        new RcOptionItem(67, "User Flight Mode 2"),
        new RcOptionItem(75, "Optical Flow Calibration"),
        new RcOptionItem(76, "Payload Release"),
        new RcOptionItem(82, "Target Locate"),
        new RcOptionItem(84, "Precision Loiter"),
        new RcOptionItem(95, "Follow Me"),
        new RcOptionItem(96, "Simple/Super Simple Mode"),
        new RcOptionItem(150, "Standby Mode"),
        new RcOptionItem(300, "Scripting1"),
        new RcOptionItem(301, "Scripting2"),
        new RcOptionItem(302, "Scripting3"),
        new RcOptionItem(303, "Scripting4"),
        new RcOptionItem(304, "Scripting5"),
        new RcOptionItem(305, "Scripting6"),
        new RcOptionItem(306, "Scripting7"),
        new RcOptionItem(307, "Scripting8")
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null) return null;
        try
        {
            // Parameters may arrive as any numeric type, so they are widened to float first;
            // unconvertible input goes to the catch and yields null.
            var val = System.Convert.ToSingle(value);
            // Float parameters may carry rounding noise, so a key matches within 0.01; 9.004
            // selects "Camera Trigger", 9.02 matches nothing.
            return Options.FirstOrDefault(o => Math.Abs(o.Key - val) < 0.01f);
        }
        catch { return null; }
    }

    /// <summary>
    /// A cleared or foreign selection writes 0, the "Do Nothing" key.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is RcOptionItem item) return item.Key;
        return 0f;
    }
}
