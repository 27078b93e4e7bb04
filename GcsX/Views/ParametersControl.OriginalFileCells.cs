/*
 * Builds the cell templates for the parameter grid's value, units and range columns. Both value
 * templates share one builder and differ only in their double-tap handler, tooltip and the row
 * properties they bind. Units and range cells are plain small text. Bindings resolve by name
 * against the row's data context at run time, except the highlight class, which reads a flag from
 * the grid's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GcsX.Services;
using GcsX.ViewModels;
using System;
using System.Linq;

namespace GcsX.Views;

public partial class ParametersControl : UserControl
{
    // Cell showing the value read from the vehicle; double click restores it.
    private IDataTemplate CreateOriginalValueCellTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildValueCell(
            OnOriginalValueDoubleTapped,
            "Double click to restore original value",
            "OriginalValueBackground",
            "DataContext.IsOriginalFilterActive",
            "OriginalValueText",
            "OriginalValueColor"));

    // Cell showing the value from a loaded file; double click applies it.
    private IDataTemplate CreateFileValueCellTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildValueCell(
            OnFileValueDoubleTapped,
            "Double click to apply file value",
            "FileValueBackground",
            "DataContext.IsFileFilterActive",
            "FileValueText",
            "FileValueColor"));

    /// <summary>
    /// Units and range share one small text template and differ only in the bound property name.
    /// </summary>
    private static IDataTemplate CreateUnitsCellTemplate() => CreateSmallTextCellTemplate("Units");

    private static IDataTemplate CreateRangeCellTemplate() => CreateSmallTextCellTemplate("Range");

    /// <summary>
    /// Builds a fresh cell on every template call, so no controls are shared between rows.
    /// </summary>
    private static Control BuildValueCell(
        EventHandler<TappedEventArgs> onDoubleTapped,
        string toolTip,
        string backgroundPath,
        string filterActivePath,
        string textPath,
        string foregroundPath)
    {
        // A transparent background, rather than none, makes the whole panel hit-testable, so a
        // double tap on empty space still reaches the handler.
        var panel = new Panel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Direct and bubble routing let the panel catch double taps raised on itself or bubbled up
        // from its children.
        panel.AddHandler(InputElement.DoubleTappedEvent, onDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(panel, toolTip);

        var border = new Border
        {
            CornerRadius = new CornerRadius(4, 4, 4, 4),
            Height = 24
        };
        border.Bind(Border.BackgroundProperty, new ReflectionBinding(backgroundPath));
        // The binding climbs to the enclosing DataGrid, so every row's border gets the filter-on
        // class while that grid's filter flag is true.
        border.BindClass("filter-on", new Binding(filterActivePath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        }, null);
        panel.Children.Add(border);

        // Hit testing is off so that taps fall through the text to the panel's handler.
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 2, 4, 2),
            IsHitTestVisible = false
        };
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath));
        text.Bind(TextBlock.ForegroundProperty, new ReflectionBinding(foregroundPath));
        panel.Children.Add(text);

        return panel;
    }

    private static IDataTemplate CreateSmallTextCellTemplate(string textPath) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath));
            return text;
        });
}
