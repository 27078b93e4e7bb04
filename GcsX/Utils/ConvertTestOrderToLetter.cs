using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GcsX.Utils;

/// <summary>
/// Motor test order to its letter: 1 gives "A", 2 gives "B", … (the vehicle's test sequence is
/// lettered while motor numbers stay digits). Anything that is not a positive whole number
/// passes through as text.
/// </summary>
public class ConvertTestOrderToLetter : IValueConverter
{
    public static readonly ConvertTestOrderToLetter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null) return null;
        if (!int.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int order) || order < 1)
            return System.Convert.ToString(value, culture);
        // Past Z the letters continue as AA, AB, … like spreadsheet columns.
        string letters = "";
        for (int n = order; n > 0; n = (n - 1) / 26)
            letters = (char)('A' + (n - 1) % 26) + letters;
        return letters;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
