/*
 * Maps a numeric parameter value to a Disabled (0) or Enabled (1) ParameterOption for a selection
 * control, and maps the chosen option back to its key.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using GcsX.ViewModels;

namespace GcsX.Converters;

public class NotchEnableConverter : IValueConverter
{
    private static readonly ParameterOption[] Options = new[]
    {
        new ParameterOption(0, "Disabled"),
        new ParameterOption(1, "Enabled")
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null) return null;
        try
        {
            var val = System.Convert.ToSingle(value);
            // A value such as 0.5 matches neither option within 0.01 and converts to null, and
            // unconvertible input is caught and also gives null.
            return Options.FirstOrDefault(o => Math.Abs(o.Key - val) < 0.01f);
        }
        catch { return null; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is ParameterOption item) return item.Key;
        return 0f;
    }
}
