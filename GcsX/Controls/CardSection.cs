/*
 * Extends ItemsControl with two styled properties, a header text and a header brush, that a style
 * or template can bind when it renders the section's items. Both are nullable and registered
 * without defaults, so they read null until set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GcsX.Controls;

public class CardSection : ItemsControl
{
    public static readonly StyledProperty<string?> HeaderProperty =
        AvaloniaProperty.Register<CardSection, string?>(nameof(Header));

    public string? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public static readonly StyledProperty<IBrush?> HeaderForegroundProperty =
        AvaloniaProperty.Register<CardSection, IBrush?>(nameof(HeaderForeground));

    public IBrush? HeaderForeground
    {
        get => GetValue(HeaderForegroundProperty);
        set => SetValue(HeaderForegroundProperty, value);
    }
}
