/*
 * Translates a numeric parameter value into one ParameterOption from a fixed table of named
 * functions, and turns a selected option back into its key for writing. Convert looks the value up
 * in the static table. ConvertBack does not use the table; it returns the option's own Key, so any
 * ParameterOption is accepted.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using GcsX.ViewModels;

namespace GcsX.Converters;

public class RcOptionConverter : IValueConverter
{
    /// <summary>
    /// Keys are sparse, not contiguous: values such as 1, 6 or 8 have no entry, so Convert returns
    /// null for them. Keys are distinct whole numbers, so at most one entry can fall within the
    /// 0.01 match tolerance.
    /// </summary>
    private static readonly ParameterOption[] Options = new[]
    {
        new ParameterOption(0, "Do Nothing"),
        new ParameterOption(2, "Flip"),
        new ParameterOption(3, "Simple Mode"),
        new ParameterOption(4, "RTL"),
        new ParameterOption(5, "Save Trim"),
        new ParameterOption(7, "Save WP"),
        new ParameterOption(9, "Camera Trigger"),
        new ParameterOption(10, "RangeFinder"),
        new ParameterOption(11, "Fence"),
        new ParameterOption(13, "Super Simple Mode"),
        new ParameterOption(14, "Acro Trainer"),
        new ParameterOption(15, "Sprayer"),
        new ParameterOption(17, "Auto"),
        new ParameterOption(18, "Autotune"),
        new ParameterOption(19, "EStop"),
        new ParameterOption(21, "Parachute"),
        new ParameterOption(23, "Wheel Brake"),
        new ParameterOption(24, "Lift Start"),
        new ParameterOption(26, "AttCon Feed Fwd"),
        new ParameterOption(27, "AttCon Accel Lim"),
        new ParameterOption(28, "Bleed Air"),
        new ParameterOption(29, "Lost Coptr Sound"),
        new ParameterOption(38, "Land"),
        new ParameterOption(41, "Motor Emergency Stop"),
        new ParameterOption(55, "Auto RTL"),
        new ParameterOption(58, "Clear Waypoints"),
        new ParameterOption(60, "Chute Release"),
        new ParameterOption(61, "EKF Source Select"),
        new ParameterOption(62, "Winch Enable"),
        new ParameterOption(63, "Winch Control"),
        new ParameterOption(65, "RC Override Enable"),
        new ParameterOption(66, "User Flight Mode 1"),
        new ParameterOption(67, "User Flight Mode 2"),
        new ParameterOption(75, "Optical Flow Calibration"),
        new ParameterOption(76, "Payload Release"),
        new ParameterOption(82, "Target Locate"),
        new ParameterOption(84, "Precision Loiter"),
        new ParameterOption(95, "Follow Me"),
        new ParameterOption(96, "Simple/Super Simple Mode"),
        new ParameterOption(150, "Standby Mode"),
        new ParameterOption(300, "Scripting1"),
        new ParameterOption(301, "Scripting2"),
        new ParameterOption(302, "Scripting3"),
        new ParameterOption(303, "Scripting4"),
        new ParameterOption(304, "Scripting5"),
        new ParameterOption(305, "Scripting6"),
        new ParameterOption(306, "Scripting7"),
        new ParameterOption(307, "Scripting8")
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null input gives null rather than an option, which leaves the selection empty.
        if (value == null) return null;
        try
        {
            var val = System.Convert.ToSingle(value);
            // A value within 0.01 of a key selects it: 4 or 4.001 gives RTL, 300 gives Scripting1,
            // and 12 gives null because no key 12 exists. A value that cannot be converted to
            // float throws, is caught below, and also gives null.
            return Options.FirstOrDefault(o => Math.Abs(o.Key - val) < 0.01f);
        }
        catch { return null; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is ParameterOption item) return item.Key;
        // Non-option input writes 0, the Do Nothing key.
        return 0f;
    }
}
