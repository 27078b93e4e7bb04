/*
 * Builds the status-bar strip that shows sixteen servo output channels as small progress bars. A
 * bold OUT label comes first, then four bordered groups of four bars, each headed by its first
 * channel number. The bar values and the label size come from view model bindings, and the look
 * comes from the pwm-* style classes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using GcsX.Controls;

namespace GcsX.Views;

public partial class TelemetryBarView : UserControl
{
    private static StackPanel BuildServoOutputPanel()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };

        var label = new TextBlock
        {
            Text = "OUT",
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0)
        };
        label.Bind(TextBlock.FontSizeProperty, ViewModelBinding("StatusBarLabelFontSize"));
        // A resource observable, rather than a one-time lookup, lets the brush follow theme
        // changes.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextMutedBrush"));
        panel.Children.Add(label);

        // The loop runs for first = 1, 5, 9 and 13, so the four groups cover channels 1 to 16.
        for (var first = 1; first <= 13; first += 4)
        {
            var group = new Border();
            group.Classes.Add("pwm-group");
            panel.Children.Add(group);

            var cells = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 1
            };
            group.Child = cells;

            var groupLabel = new TextBlock { Text = first.ToString() };
            groupLabel.Classes.Add("pwm-group-label");
            cells.Children.Add(groupLabel);

            for (var channel = first; channel < first + 4; channel++)
            {
                var bar = new PwmProgressBar();
                bar.Classes.Add("pwm-cell");
                bar.Classes.Add("pwm-out");
                ToolTip.SetTip(bar, $"Servo OUT{channel}");
                // The property name is built from the channel number, so the view model needs one
                // property each from ServoOut1 to ServoOut16.
                bar.Bind(PwmProgressBar.ValueProperty, ViewModelBinding($"ServoOut{channel}"));
                cells.Children.Add(bar);
            }
        }

        return panel;
    }
}
