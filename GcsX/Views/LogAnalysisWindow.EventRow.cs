/*
 * Builds the visual for one log event and the panel that holds such rows. Each row is a rounded
 * border around a five-column grid whose text blocks bind by name to Time, Type, Message, Severity
 * and Detail on the row's data context. All colors come through BindResource, which ties a
 * property to a named resource instead of a fixed brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GcsX.Views;

public partial class LogAnalysisWindow : Window
{
    /// <summary>
    /// Each call returns a new, independent control tree, so one call is needed per displayed
    /// event.
    /// </summary>
    private static Control CreateEventRow()
    {
        // Padding is vertical only, and the 4-unit bottom margin adds to the stack panel's 15-unit
        // spacing, leaving 19 units between neighbouring borders.
        var row = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0, 6),
            Margin = new Thickness(0, 0, 0, 4)
        };
        BindResource(row, Border.BackgroundProperty, "SurfaceAltBrush");
        BindResource(row, Border.BorderBrushProperty, "PanelBorderBrush");

        // Four fixed columns take 500 units and the star column gets the rest; for a 700-wide row,
        // the 1-unit border on each side leaves 698, so Detail gets 198.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,150,190,120,*")
        };
        row.Child = grid;

        var time = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(time, 0);
        time.Bind(TextBlock.TextProperty, new Binding("Time"));
        BindResource(time, TextBlock.ForegroundProperty, "AccentBrush");
        grid.Children.Add(time);

        var type = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(type, 1);
        type.Bind(TextBlock.TextProperty, new Binding("Type"));
        BindResource(type, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        grid.Children.Add(type);

        // Unlike Type and Detail, Message and Severity set no trimming.
        var message = new TextBlock
        {
            FontSize = 11
        };
        Grid.SetColumn(message, 2);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        BindResource(message, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        grid.Children.Add(message);

        var severity = new TextBlock
        {
            FontSize = 11
        };
        Grid.SetColumn(severity, 3);
        severity.Bind(TextBlock.TextProperty, new Binding("Severity"));
        BindResource(severity, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        grid.Children.Add(severity);

        var detail = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(detail, 4);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        BindResource(detail, TextBlock.ForegroundProperty, "TextMutedBrush");
        grid.Children.Add(detail);

        return row;
    }

    /// <summary>
    /// Rows added here are stacked top to bottom with 15 units between them.
    /// </summary>
    private static Panel CreateEventRowsPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 15
        };
    }

    /// <summary>
    /// The resource observable produces a new value whenever the key resolves differently for the
    /// target, so bound colors follow resource changes without rebuilding rows.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
