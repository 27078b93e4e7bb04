/*
 * Defines a compass control whose heading is a styled property, so setting it from code, bindings
 * or styles redraws the control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GcsX.Views;

public partial class CompassView : UserControl
{
    public static readonly StyledProperty<double> HeadingDegProperty =
        AvaloniaProperty.Register<CompassView, double>(nameof(HeadingDeg), 0.0);

    public double HeadingDeg
    {
        get => GetValue(HeadingDegProperty);
        set => SetValue(HeadingDegProperty, value);
    }

    /// <summary>
    /// Without this, changing the heading would leave the old drawing on screen.
    /// </summary>
    static CompassView() =>
        AffectsRender<CompassView>(HeadingDegProperty);
}
