using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GcsX.Utils;

/// <summary>
/// Colour text ("#RRGGBB", "#AARRGGBB" or a colour name such as "Transparent") to a brush;
/// empty or unreadable text gives no brush, so the style's own background stays.
/// </summary>
public class HexToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string text && Color.TryParse(text, out var color) ? new SolidColorBrush(color) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is ISolidColorBrush brush ? brush.Color.ToString() : null;
}
