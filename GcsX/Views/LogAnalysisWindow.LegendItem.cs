/*
 * Builds in code the visual for one legend entry. Every value it shows is bound to whatever
 * DataContext the chip later receives, read through the paths IsSelected, Brush, Series.Name, Min
 * and Max. Colours come from resource observables, so they follow later changes to those
 * resources, such as a theme switch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace GcsX.Views;

public partial class LogAnalysisWindow : Window
{
    /// <summary>One chip of the overlay legend: colour swatch, series name and its
    /// min / max. The chip carries the "selected" class while its series is selected;
    /// pressing it is handled by OnLegendItemPressed.</summary>
    private Border BuildOverlayLegendItem()
    {
        var bodyBorder = new Border();
        bodyBorder.Classes.Add("series-chip");
        // Adds or removes the "selected" class as the bound IsSelected value changes, so styles on
        // series-chip can react to selection.
        bodyBorder.BindClass("selected", new Binding("IsSelected"), null);
        bodyBorder.Bind(Border.BackgroundProperty,  bodyBorder.GetResourceObservable("SurfaceAltBrush"));
        bodyBorder.Bind(Border.BorderBrushProperty, bodyBorder.GetResourceObservable("PanelBorderBrush"));
        bodyBorder.BorderThickness = new Thickness(1, 1, 1, 1);
        bodyBorder.CornerRadius    = new CornerRadius(4, 4, 4, 4);
        bodyBorder.Padding         = new Thickness(8, 4, 8, 4);
        bodyBorder.Cursor          = new Cursor(StandardCursorType.Hand);
        // Direct plus Bubble routing means presses on the swatch or the text blocks also reach the
        // handler. Passing false skips presses that a child has already marked handled.
        bodyBorder.AddHandler(PointerPressedEvent, OnLegendItemPressed,
                              RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        var innerStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing     = 6,
        };
        bodyBorder.Child = innerStack;

        var swatch = new Ellipse
        {
            Width             = 8,
            Height            = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The dot's colour comes from the item's Brush, so it matches that series wherever else
        // the same brush is used.
        swatch.Bind(Shape.FillProperty, new Binding("Brush"));
        innerStack.Children.Add(swatch);

        var nameText = new TextBlock
        {
            FontSize          = 11,
            FontWeight        = Avalonia.Media.FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Series.Name"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimaryBrush"));
        innerStack.Children.Add(nameText);

        var minText = new TextBlock
        {
            FontSize          = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(5, 0, 0, 0),
        };
        // The 0.## format keeps at most two decimals and drops trailing zeros: 3.456 shows as
        // "min: 3.46" and 2.0 as "min: 2". The left margin sets the min/max pair apart from the
        // name.
        minText.Bind(TextBlock.TextProperty, new Binding("Min") { StringFormat = "min: {0:0.##}" });
        minText.Bind(TextBlock.ForegroundProperty, minText.GetResourceObservable("TextMutedBrush"));
        innerStack.Children.Add(minText);

        var maxText = new TextBlock
        {
            FontSize          = 9,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // This block has no extra margin, so the stack's 6-unit spacing alone separates max from
        // min.
        maxText.Bind(TextBlock.TextProperty, new Binding("Max") { StringFormat = "max: {0:0.##}" });
        maxText.Bind(TextBlock.ForegroundProperty, maxText.GetResourceObservable("TextMutedBrush"));
        innerStack.Children.Add(maxText);

        return bodyBorder;
    }
}
