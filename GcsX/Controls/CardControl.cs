/*
 * Defines a content control whose look is driven by styled properties that styles and templates
 * can set or bind. These properties control whether the content scrolls, whether a header is
 * shown, the title, description, icon and header brush, a connection flag, and two width values.
 * The class has no logic of its own. Each CLR property simply wraps GetValue/SetValue over its
 * registered StyledProperty, and a static converter turns the Scrollable flag into a scroll bar
 * visibility.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Data.Converters;

namespace GcsX.Controls;

public class CardControl : ContentControl
{
    /// <summary>
    /// Defaults to true, so content can scroll unless a user of the card sets it to false.
    /// </summary>
    public static readonly StyledProperty<bool> ScrollableProperty =
        AvaloniaProperty.Register<CardControl, bool>(nameof(Scrollable), true);

    public bool Scrollable
    {
        get => GetValue(ScrollableProperty);
        set => SetValue(ScrollableProperty, value);
    }

    /// <summary>
    /// Maps true to Auto, where the scroll bar appears only when content overflows, and false to
    /// Disabled; for example, Scrollable=false yields Disabled.
    /// </summary>
    public static readonly IValueConverter ScrollableToVisibility =
        new FuncValueConverter<bool, ScrollBarVisibility>(b => b ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);

    public static readonly StyledProperty<bool> ShowHeaderProperty =
        AvaloniaProperty.Register<CardControl, bool>(nameof(ShowHeader), false);

    public bool ShowHeader
    {
        get => GetValue(ShowHeaderProperty);
        set => SetValue(ShowHeaderProperty, value);
    }

    /// <summary>
    /// Defaults to a white brush when no value is set.
    /// </summary>
    public static readonly StyledProperty<IBrush> HeaderForegroundProperty =
        AvaloniaProperty.Register<CardControl, IBrush>(nameof(HeaderForeground), Brushes.White);

    public IBrush HeaderForeground
    {
        get => GetValue(HeaderForegroundProperty);
        set => SetValue(HeaderForegroundProperty, value);
    }

    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<CardControl, string>(nameof(Title), string.Empty);

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<CardControl, string>(nameof(Description), string.Empty);

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public static readonly StyledProperty<string> IconProperty =
        AvaloniaProperty.Register<CardControl, string>(nameof(Icon), string.Empty);

    public string Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
    public static readonly StyledProperty<bool> IsConnectedProperty =
        AvaloniaProperty.Register<CardControl, bool>(nameof(IsConnected), true);

    public bool IsConnected
    {
        get => GetValue(IsConnectedProperty);
        set => SetValue(IsConnectedProperty, value);
    }
    /// <summary>
    /// Registered with a default of 100000.0, and ContentMinWidth below defaults to 828.0, so both
    /// width values are in effect even when never set.
    /// </summary>
    public static readonly StyledProperty<double> MaxWidthBufferProperty =
        AvaloniaProperty.Register<CardControl, double>(nameof(MaxWidthBuffer), 100000.0);

    public double MaxWidthBuffer
    {
        get => GetValue(MaxWidthBufferProperty);
        set => SetValue(MaxWidthBufferProperty, value);
    }

    public static readonly StyledProperty<double> ContentMinWidthProperty =
        AvaloniaProperty.Register<CardControl, double>(nameof(ContentMinWidth), 828.0);

    public double ContentMinWidth
    {
        get => GetValue(ContentMinWidthProperty);
        set => SetValue(ContentMinWidthProperty, value);
    }
}
