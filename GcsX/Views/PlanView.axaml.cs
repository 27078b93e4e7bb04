/*
 * Builds the plan editor's grid cells in code, one control per column, each bound to properties of
 * its row's item: sequence number, command, four parameters and altitude frame. The command and
 * frame pickers take their choice lists from the grid's own DataContext, so every row shares one
 * list. Pointer presses on the sequence cell and frame-picker changes are passed to handlers
 * defined elsewhere in the class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GcsX.Views;

/// <summary>
/// 임무 편집 뷰.
/// </summary>
public partial class PlanView : UserControl
{
    private Control BuildSeqCell()
    {
        // A transparent background, unlike none, makes the whole cell area hit-testable, so a
        // press anywhere in the cell raises PointerPressed and not only on the text.
        var border = new Border
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeAll)
        };
        border.PointerPressed += OnSeqCellPointerPressed;
        ToolTip.SetTip(border, "드래그하여 순서 이동");

        var text = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold
        };
        // With no source set, the binding resolves against the row item, so each row shows its own
        // Sequence value.
        text.Bind(TextBlock.TextProperty, new Binding("Sequence"));
        border.Child = text;
        return border;
    }

    private Control BuildCommandCell()
    {
        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
        combo.Bind(ItemsControl.ItemsSourceProperty, AncestorDataContextBinding("WaypointCommands"));
        // TwoWay so that choosing a command writes straight back to the row's Command property.
        combo.Bind(ComboBox.SelectedItemProperty, new Binding("Command") { Mode = BindingMode.TwoWay });
        return combo;
    }

    private Control BuildParam1Cell() => BuildParamCell("Param1", "Param1Label");

    private Control BuildParam2Cell() => BuildParamCell("Param2", "Param2Label");

    private Control BuildParam3Cell() => BuildParamCell("Param3", "Param3Label");

    private Control BuildParam4Cell() => BuildParamCell("Param4", "Param4Label");

    /// <summary>
    /// Pairs an editable value with a tooltip from a second property; for example, the Param2 cell
    /// edits Param2 and shows Param2Label on hover.
    /// </summary>
    private static Control BuildParamCell(string valuePath, string tipPath)
    {
        var box = new TextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        box.Bind(TextBox.TextProperty, new Binding(valuePath) { Mode = BindingMode.TwoWay });
        box.Bind(ToolTip.TipProperty, new Binding(tipPath));
        return box;
    }

    private Control BuildFrameCell()
    {
        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
        combo.Bind(ItemsControl.ItemsSourceProperty, AncestorDataContextBinding("WaypointFrames"));
        // OneWay means the binding never writes the selected frame back; a user's pick reaches the
        // row only through OnFrameSelectionChanged.
        combo.Bind(ComboBox.SelectedItemProperty, new Binding("Frame") { Mode = BindingMode.OneWay });
        combo.SelectionChanged += OnFrameSelectionChanged;
        // When the command has no altitude frame the picker is disabled, locking the frame for that row.
        combo.Bind(InputElement.IsEnabledProperty, new Binding("HasAltitudeFrame"));
        return combo;
    }

    /// <summary>
    /// Cells sit inside the grid, so their own DataContext is the row; this climbs to the
    /// DataGrid and reads its DataContext (the plan), where the shared WaypointCommands and WaypointFrames lists live.
    /// </summary>
    private static Binding AncestorDataContextBinding(string path)
    {
        // For example, "WaypointFrames" becomes "DataContext.WaypointFrames", read on the nearest
        // DataGrid above the cell.
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(DataGrid)
            }
        };
    }
}
