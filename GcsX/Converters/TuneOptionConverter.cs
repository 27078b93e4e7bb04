/*
 * Turns a stored tuning-target number into one of six dropdown entries for an Avalonia binding,
 * and turns the chosen entry back into its number. Convert matches keys within 0.01, and
 * ConvertBack writes the entry's key or 0.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using GcsX.ViewModels;

namespace GcsX.Converters;

/// <summary>
/// Same lookup as RcOptionConverter, over tuning-target options 0 to 5.
/// </summary>
public class TuneOptionConverter : IValueConverter
{
    private static readonly ParameterOption[] Options = new[]
    {
        new ParameterOption(0, "None"),
        new ParameterOption(1, "Stb Roll/Pitch Kp"),
        new ParameterOption(2, "Rate Roll/Pitch Kp"),
        new ParameterOption(3, "Rate Roll/Pitch Ki"),
        new ParameterOption(4, "Rate Roll/Pitch Kd"),
        new ParameterOption(5, "Yaw Rate Kp")
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value gives no selection rather than "None".
        if (value == null) return null;
        try
        {
            // A value that cannot be read as a number, such as the string "abc", throws here and
            // the catch returns null.
            var val = System.Convert.ToSingle(value);
            // Values off the list, such as 6, give null rather than a nearby entry.
            return Options.FirstOrDefault(o => Math.Abs(o.Key - val) < 0.01f);
        }
        catch { return null; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is ParameterOption item) return item.Key;
        // A cleared selection writes 0f, which is the "None" key.
        return 0f;
    }
}
