/*
 * Converts between a numeric mode value and one of five fixed ParameterOption entries for a
 * selection control, and back again.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using GcsX.ViewModels;

namespace GcsX.Converters;

/// <summary>
/// Converts INS_HNTCH_MODE float ↔ ParameterOption for ComboBox binding.
/// Values: 0=Disabled, 1=Throttle, 2=RPM Sensor, 3=ESC Telemetry, 4=FFT
/// </summary>
public class HarmonicNotchModeConverter : IValueConverter
{
    private static readonly ParameterOption[] Options =
    {
        new(0, "Disabled"),
        new(1, "Throttle"),
        new(2, "RPM Sensor"),
        new(3, "ESC Telemetry"),
        new(4, "FFT")
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null) return null;
        try
        {
            var val = System.Convert.ToSingle(value);
            // Matches within 0.01 to absorb float rounding: 2.0 or 2.004 gives RPM Sensor, while
            // 2.5 or any value outside 0 to 4 matches nothing and yields null.
            return Options.FirstOrDefault(o => Math.Abs(o.Key - val) < 0.01f);
        }
        catch { return null; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is ParameterOption item) return item.Key;
        // Anything that is not a ParameterOption, including null, writes 0, which is the Disabled
        // key.
        return 0f;
    }
}
