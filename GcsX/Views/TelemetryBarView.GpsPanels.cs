/*
 * Builds the GPS rows of the telemetry bar in code: each row is a horizontal stack of a fixed
 * label and a value text. The value's text, size and color are bound by property name to the view
 * model through ViewModelBinding, while the label's color follows the TextMutedBrush resource. The
 * GPS1 and GPS2 builders differ only in the label and property names they pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GcsX.Views;

public partial class TelemetryBarView : UserControl
{
    private static object BuildGps1Panel()
    {
        return BuildGpsPanel("GPS1", "Gps1Text", "Gps1Color");
    }

    private static object BuildGps2Panel()
    {
        return BuildGpsPanel("GPS2", "Gps2Text", "Gps2Color");
    }

    private static object BuildSpacerLine()
    {
        return new Border
        {
            Height = 1,
            Width = 9999,
            Background = new ImmutableSolidColorBrush(0xFFFFFF)
        };
    }

    private static StackPanel BuildGpsPanel(string label, string textProperty, string colorProperty)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };

        var labelBlock = new TextBlock { Text = label };
        panel.Children.Add(labelBlock);
        labelBlock.Bind(TextBlock.FontSizeProperty, ViewModelBinding("StatusBarLabelFontSize"));
        // A resource observable, rather than a one-time lookup, lets the label color follow later
        // changes to the TextMutedBrush resource.
        labelBlock.Bind(TextBlock.ForegroundProperty, labelBlock.GetResourceObservable("TextMutedBrush"));
        labelBlock.VerticalAlignment = VerticalAlignment.Center;

        var valueBlock = new TextBlock();
        panel.Children.Add(valueBlock);
        valueBlock.Bind(TextBlock.TextProperty, ViewModelBinding(textProperty));
        valueBlock.Bind(TextBlock.FontSizeProperty, ViewModelBinding("StatusBarFontSize"));
        valueBlock.FontWeight = FontWeight.SemiBold;
        valueBlock.Bind(TextBlock.ForegroundProperty, ViewModelBinding(colorProperty));
        valueBlock.VerticalAlignment = VerticalAlignment.Center;
        // MinWidth keeps the row's width from shifting as the bound value text grows or shrinks.
        valueBlock.MinWidth = 85;

        return panel;
    }
}
