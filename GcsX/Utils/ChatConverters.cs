using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace GcsX.Utils;

/// <summary>
/// Chat bubble converters over ChatMessage.IsUser: the user's own messages sit on the right with
/// accent colours, the assistant's on the left with the surface colours. Brushes come from the
/// running application's theme (the keys below) and fall back to the dark palette without one.
/// </summary>
public abstract class ChatIsUserConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Convert(value is true);

    protected abstract object Convert(bool isUser);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    protected static IBrush ThemeBrush(string key, uint fallbackArgb)
    {
        var app = Application.Current;
        if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var value) && value is IBrush brush)
            return brush;
        return new SolidColorBrush(fallbackArgb);
    }
}

public class ChatAlignmentConverter : ChatIsUserConverter
{
    protected override object Convert(bool isUser) => isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
}

public class ChatBgConverter : ChatIsUserConverter
{
    protected override object Convert(bool isUser) =>
        isUser ? ThemeBrush("ControlBrush", 0xFF2A2A31) : ThemeBrush("SurfaceAltBrush", 0xFF1E1E22);
}

public class ChatBorderConverter : ChatIsUserConverter
{
    protected override object Convert(bool isUser) =>
        isUser ? ThemeBrush("AccentBrush", 0xFF00B8D4) : ThemeBrush("PanelBorderBrush", 0xFF2D2D35);
}

public class ChatSenderColorConverter : ChatIsUserConverter
{
    protected override object Convert(bool isUser) =>
        isUser ? ThemeBrush("AccentCyanFg", 0xFF00E5FF) : ThemeBrush("AccentGreenFg", 0xFF33C481);
}
