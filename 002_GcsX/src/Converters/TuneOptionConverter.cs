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
    private static readonly RcOptionItem[] Options = new[]
    {
        new RcOptionItem(0, "None"),
        new RcOptionItem(1, "Stb Roll/Pitch Kp"),
        new RcOptionItem(2, "Rate Roll/Pitch Kp"),
        new RcOptionItem(3, "Rate Roll/Pitch Ki"),
        new RcOptionItem(4, "Rate Roll/Pitch Kd"),
        new RcOptionItem(5, "Yaw Rate Kp")
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null) return null;
        try
        {
            var val = System.Convert.ToSingle(value);
            // Values off the list, such as 6, give null rather than a nearby entry.
            return Options.FirstOrDefault(o => Math.Abs(o.Key - val) < 0.01f);
        }
        catch { return null; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is RcOptionItem item) return item.Key;
        return 0f;
    }
}
