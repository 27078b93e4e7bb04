using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace GcsX.Converters;

/// <summary>
/// Converts an offset value to a safe decimal for NumericUpDown, clamping to prevent
/// Avalonia range errors.
/// </summary>
public class SafeOffsetConverter : IValueConverter
{
    /// <summary>
    /// Shared instance for static use in bindings; the converter holds no state.
    /// </summary>
    public static readonly SafeOffsetConverter Instance = new SafeOffsetConverter();
    private const decimal Limit = 500m;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            var d = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            // Values beyond ±500 are pinned, so 750 shows as 500; unconvertible or failing input
            // shows as 0.
            return Math.Clamp(d, -Limit, Limit);
        }
        catch { return 0m; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The write-back is clamped again and narrowed to float; a non-decimal value writes 0.
        if (value is decimal d) return (float)Math.Clamp(d, -Limit, Limit);
        return 0f;
    }
}
