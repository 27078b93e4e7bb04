/*
 * Turns pointer drags of three IMU markers on a top canvas and a side canvas into millimetre
 * mounting offsets on the main view model. A press on a marker records which IMU (1 to 3, from the
 * marker name) and which view is being dragged, then captures the pointer. Each move in that view
 * converts the canvas position to millimetres, clamps and snaps it, and writes two of that IMU's
 * offsets. Release clears the drag state. The top and side handlers share one set of drag fields,
 * so the view tag stops one canvas from acting on a drag begun in the other.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using GcsX.ViewModels;
using System;
using System.Numerics;

namespace GcsX.Views;

/// <summary>
/// INS position card: lets the user drag the three IMU markers on a top
/// view (X/Y) and a side view (Y/Z) to set their mounting offsets.
/// </summary>
public partial class InsPositionCardView : UserControl
{
    /// <summary>
    /// Which canvas owns the current drag, "Top" or "Side"; set on press and checked by each view's
    /// move and release handlers.
    /// </summary>
    private string _dragViewType = "Top";

    public InsPositionCardView()
    {
        InitializeComponent();
    }

    private bool _isDragging;
    /// <summary>
    /// IMU being dragged, 1 to 3, or 0 when none; 0 makes the move handlers do nothing.
    /// </summary>
    private int _draggedImu;

    private static int ImuIndexFromName(string? name)
    {
        // Top and side markers of the same IMU map to the same index. Any other name yields 0, so
        // a press on it still sets _isDragging, but moves are ignored until release.
        return name switch
        {
            "Imu1Node" or "Imu1SideNode" => 1,
            "Imu2Node" or "Imu2SideNode" => 2,
            "Imu3Node" or "Imu3SideNode" => 3,
            _ => 0
        };
    }

    private void OnImuPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Avalonia.Controls.Shapes.Ellipse node)
        {
            _isDragging = true;
            _draggedImu = ImuIndexFromName(node.Name);
            _dragViewType = "Top";
            // Capturing on the marker keeps move and release events coming after the pointer
            // slides off the small ellipse during a fast drag.
            e.Pointer.Capture(node);
            e.Handled = true;
        }
    }

    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragging || _draggedImu == 0 || _dragViewType != "Top") return;
        if (sender is not Canvas canvas) return;

        var pos = e.GetPosition(canvas);

        // Centered at (150, 150), 1px = 2mm => +/- 500mm range
        float x_mm_f = (float)((pos.X - 150.0) * 2.0);
        // Screen Y grows downward, so it is subtracted from the centre to make up positive; for
        // example, a point at (163, 120) gives x = 26 mm and y = 60 mm.
        float y_mm_f = (float)((150.0 - pos.Y) * 2.0);

        // Constrain to physical limits (+/- 500mm)
        y_mm_f = Math.Clamp(y_mm_f, -500, 500);
        // The clamp matters because a captured pointer can report positions outside the canvas.
        x_mm_f = Math.Clamp(x_mm_f, -500, 500);

        // 5mm snap grid by default; hold SHIFT for 1mm steps
        bool snap = !e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        float grid = snap ? 5.0f : 1.0f;
        // MathF.Round sends halves to the even neighbour, so 12.5 mm on the 5 mm grid becomes 10;
        // the 26 mm example snaps to 25.
        y_mm_f = MathF.Round(y_mm_f / grid) * grid;
        x_mm_f = MathF.Round(x_mm_f / grid) * grid;

        if (DataContext is InsPositionCardViewModel vm && vm.MainViewModel != null)
        {
            // In the top view the vertical screen axis drives the X offset and the horizontal axis
            // drives the Y offset.
            switch (_draggedImu)
            {
                case 1:
                    vm.MainViewModel.Imu1OffsetX = y_mm_f;
                    vm.MainViewModel.Imu1OffsetY = x_mm_f;
                    break;
                case 2:
                    vm.MainViewModel.Imu2OffsetX = y_mm_f;
                    vm.MainViewModel.Imu2OffsetY = x_mm_f;
                    break;
                case 3:
                    vm.MainViewModel.Imu3OffsetX = y_mm_f;
                    vm.MainViewModel.Imu3OffsetY = x_mm_f;
                    break;
            }
        }
        // Marked handled even when no view model is bound, in which case the computed values are
        // dropped.
        e.Handled = true;
    }

    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_isDragging && _dragViewType == "Top")
        {
            // Releasing capture and resetting the index ends the drag; a release during a
            // side-view drag is left for the side handler.
            e.Pointer.Capture(null);
            _isDragging = false;
            _draggedImu = 0;
            e.Handled = true;
        }
    }

    // --- Side View Handlers ---

    private void OnSideImuPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Avalonia.Controls.Shapes.Ellipse node)
        {
            _isDragging = true;
            _draggedImu = ImuIndexFromName(node.Name);
            _dragViewType = "Side";
            e.Pointer.Capture(node);
            e.Handled = true;
        }
    }

    private void OnSideCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragging || _draggedImu == 0 || _dragViewType != "Side") return;
        if (sender is not Canvas canvas) return;

        var pos = e.GetPosition(canvas);

        // Centered at (150, 150), 1px = 2mm => +/- 500mm range
        float y_mm_f = (float)((pos.X - 150.0) * 2.0);
        // Horizontal position feeds Y and vertical (up positive) feeds Z, so Y is written by both
        // views and the last drag wins.
        float z_mm_f = (float)((150.0 - pos.Y) * 2.0);

        // Constrain to physical limits (+/- 500mm)
        y_mm_f = Math.Clamp(y_mm_f, -500, 500);
        z_mm_f = Math.Clamp(z_mm_f, -500, 500);

        // 5mm snap grid by default; hold SHIFT for 1mm steps
        bool snap = !e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        float grid = snap ? 5.0f : 1.0f;
        y_mm_f = MathF.Round(y_mm_f / grid) * grid;
        z_mm_f = MathF.Round(z_mm_f / grid) * grid;

        if (DataContext is InsPositionCardViewModel vm && vm.MainViewModel != null)
        {
            switch (_draggedImu)
            {
                case 1:
                    vm.MainViewModel.Imu1OffsetY = y_mm_f;
                    vm.MainViewModel.Imu1OffsetZ = z_mm_f;
                    break;
                case 2:
                    vm.MainViewModel.Imu2OffsetY = y_mm_f;
                    vm.MainViewModel.Imu2OffsetZ = z_mm_f;
                    break;
                case 3:
                    vm.MainViewModel.Imu3OffsetY = y_mm_f;
                    vm.MainViewModel.Imu3OffsetZ = z_mm_f;
                    break;
            }
        }
        e.Handled = true;
    }

    private void OnSideCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_isDragging && _dragViewType == "Side")
        {
            // Mirrors the top-view release, so a later press in either view starts from a clean
            // state.
            e.Pointer.Capture(null);
            _isDragging = false;
            _draggedImu = 0;
            e.Handled = true;
        }
    }
}
