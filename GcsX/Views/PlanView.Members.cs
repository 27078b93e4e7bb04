using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GcsX.Models;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class PlanView : UserControl
{
    // The waypoint whose sequence cell was pressed; dropped on the row under the pointer at release.
    private WaypointItem? _dragItem;

    public PlanView()
    {
        InitializeComponent();

        var grid = this.FindControl<DataGrid>("WaypointsGrid")!;
        grid.Columns.Add(TemplateColumn("#", BuildSeqCell));
        grid.Columns.Add(TemplateColumn("Command", BuildCommandCell));
        grid.Columns.Add(TemplateColumn("P1", BuildParam1Cell));
        grid.Columns.Add(TemplateColumn("P2", BuildParam2Cell));
        grid.Columns.Add(TemplateColumn("P3", BuildParam3Cell));
        grid.Columns.Add(TemplateColumn("P4", BuildParam4Cell));
        grid.Columns.Add(new DataGridTextColumn { Header = "Lat", Binding = new Binding(nameof(WaypointItem.Latitude)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Lon", Binding = new Binding(nameof(WaypointItem.Longitude)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Alt", Binding = new Binding(nameof(WaypointItem.Altitude)) });
        grid.Columns.Add(TemplateColumn("Frame", BuildFrameCell));
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Dist",
            Binding = new Binding(nameof(WaypointItem.Distance)) { StringFormat = "{0:F0}" },
            IsReadOnly = true
        });
        grid.Columns.Add(TemplateColumn("", () =>
        {
            var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            buttons.Children.Add(CreateMoveWaypointUpButton());
            buttons.Children.Add(CreateMoveWaypointDownButton());
            buttons.Children.Add(CreateRemoveWaypointButton());
            return buttons;
        }));

        // The release may land on any cell, and cell editors mark it handled, so handled events
        // are wanted too.
        grid.AddHandler(PointerReleasedEvent, OnGridPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private static DataGridTemplateColumn TemplateColumn(string header, System.Func<Control> build) => new()
    {
        Header = header,
        CellTemplate = new FuncDataTemplate<WaypointItem>((_, _) => build()),
    };

    private void OnSeqCellPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: WaypointItem wp } && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _dragItem = wp;
            e.Handled = true;
        }
    }

    private void OnGridPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var dragged = _dragItem;
        _dragItem = null;
        if (dragged == null || sender is not DataGrid { DataContext: PlanViewModel vm } grid) return;

        // The row under the pointer, not the one the press started on, is the drop target.
        var row = (grid.InputHitTest(e.GetPosition(grid)) as Visual)?.FindAncestorOfType<DataGridRow>(includeSelf: true);
        if (row?.DataContext is not WaypointItem target) return;
        vm.MoveWaypoint(vm.Waypoints.IndexOf(dragged), vm.Waypoints.IndexOf(target));
    }

    private void OnFrameSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The picker's selection follows Frame one way, so only a choice that differs from the
        // row's frame is written back.
        if (sender is ComboBox { DataContext: WaypointItem wp, SelectedItem: string frame } && wp.Frame != frame)
            wp.Frame = frame;
    }
}
