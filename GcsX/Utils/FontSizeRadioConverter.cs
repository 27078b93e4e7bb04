using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace GcsX.Utils;

/// <summary>
/// 글씨 크기 라디오 변환기 — 바인딩 값과 라디오 항목의 ConverterParameter를 숫자로 파싱해
/// 허용 오차 안에서 같으면 선택된 것으로 본다. 선택되면 파라미터 값을 되돌려 준다.
/// </summary>
public class FontSizeRadioConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A tolerance of 0.001 lets "14" and 14.0 match; a value or parameter that cannot be
        // parsed means not selected.
        return TryParse(value, out double v) && TryParse(parameter, out double p) && Math.Abs(v - p) < 0.001;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Unchecking a radio button writes nothing back; only the button being checked sets the
        // value.
        if (value is true && TryParse(parameter, out double p))
            return p;
        return BindingOperations.DoNothing;
    }

    private static bool TryParse(object? o, out double d)
    {
        // NumberStyles.Any also accepts thousands separators and currency symbols.
        return double.TryParse(System.Convert.ToString(o, CultureInfo.InvariantCulture),
            NumberStyles.Any, CultureInfo.InvariantCulture, out d);
    }
}
