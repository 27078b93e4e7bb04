/*
 * Lets the user drag base and rover antenna markers on a top-view canvas and a side-view canvas,
 * and writes the resulting offsets, in centimetres, to the main view model. A press on a marker
 * sets the shared drag fields and captures the pointer. The move handler for that view converts
 * the pointer position, clamps it, snaps it to a grid and stores it. Release clears the drag. The
 * view-type field keeps the top and side handlers from acting on each other's drags.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;

namespace GcsX.Views
{
    public partial class AntennaCardView : UserControl
    {
        private bool _isDragging;
        private string? _draggedAntenna;

        // To store the view we started dragging on so we know which offset to update
        private string _dragViewType = "Top"; 

        public AntennaCardView()
        {
            InitializeComponent();
        }

        private void OnAntennaPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is Avalonia.Controls.Shapes.Ellipse ellipse)
            {
                _isDragging = true;
                // Any ellipse not named BaseAntennaNode is treated as the rover marker.
                _draggedAntenna = ellipse.Name == "BaseAntennaNode" ? "Base" : "Rover";
                _dragViewType = "Top";
                // Capturing the pointer keeps move and release events coming after the pointer
                // leaves the small marker.
                e.Pointer.Capture(ellipse);
                e.Handled = true;
            }
        }

        private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_isDragging || _draggedAntenna == null || _dragViewType != "Top") return;
            
            var canvas = sender as Canvas;
            if (canvas == null) return;

            var point = e.GetPosition(canvas);

            // Canvas is 300x300, center is 150.
            // 1 pixel = 2 cm.
            float offsetX_cm = (float)((point.X - 150.0) * 2.0);
            // Screen Y grows downward, so it is subtracted from the centre to make up positive. A
            // point at (200, 100) gives 100 cm right and 100 cm up.
            float offsetY_cm = (float)((150.0 - point.Y) * 2.0);

            // Clamp to +/- 5m (500cm) to stay within bounds
            offsetY_cm = Math.Clamp(offsetY_cm, -500f, 500f);
            // Clamping before snapping is enough, because ±500 is a multiple of both grid sizes
            // and stays in range after rounding.
            offsetX_cm = Math.Clamp(offsetX_cm, -500f, 500f);

            // Snapping logic: default 5cm, hold Ctrl for precision (1cm)
            float gridSize = e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 1.0f : 5.0f;
            // For example, 37 cm on the 5 cm grid gives 7.4, which rounds to 7, so 35 cm.
            // Math.Round sends halves to even, so 12.5 cm gives 2.5 and then 10 cm.
            offsetY_cm = (float)Math.Round(offsetY_cm / gridSize) * gridSize;
            offsetX_cm = (float)Math.Round(offsetX_cm / gridSize) * gridSize;

            if (DataContext is ViewModels.AntennaCardViewModel vm && vm.MainViewModel != null)
            {
                if (_draggedAntenna == "Base")
                {
                    // In the top view, the vertical screen axis writes offset X and the horizontal
                    // axis writes offset Y.
                    vm.MainViewModel.BaseOffsetX = offsetY_cm;
                    vm.MainViewModel.BaseOffsetY = offsetX_cm;
                }
                else if (_draggedAntenna == "Rover")
                {
                    vm.MainViewModel.RoverOffsetX = offsetY_cm;
                    vm.MainViewModel.RoverOffsetY = offsetX_cm;
                }
            }
            e.Handled = true;
        }

        private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_isDragging && _dragViewType == "Top")
            {
                // The drag ends here only if it began in the top view, so this handler ignores
                // side-view drags.
                e.Pointer.Capture(null);
                _isDragging = false;
                _draggedAntenna = null;
                e.Handled = true;
            }
        }

        private void OnSideAntennaPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is Avalonia.Controls.Shapes.Ellipse ellipse)
            {
                _isDragging = true;
                _draggedAntenna = ellipse.Name == "BaseSideAntennaNode" ? "Base" : "Rover";
                _dragViewType = "Side";
                e.Pointer.Capture(ellipse);
                e.Handled = true;
            }
        }

        private void OnSideCanvasPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_isDragging || _draggedAntenna == null || _dragViewType != "Side") return;
            
            var canvas = sender as Canvas;
            if (canvas == null) return;

            var point = e.GetPosition(canvas);

            // For side view, horizontal position maps to offset Y, vertical position maps to offset Z
            float offsetY_cm = (float)((point.X - 150.0) * 2.0);
            // Uses the same scale and centre as the top view: 1 pixel is 2 cm around (150, 150).
            float offsetZ_cm = (float)((150.0 - point.Y) * 2.0);

            offsetY_cm = Math.Clamp(offsetY_cm, -500f, 500f);
            offsetZ_cm = Math.Clamp(offsetZ_cm, -500f, 500f);

            float gridSize = e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 1.0f : 5.0f;
            offsetY_cm = (float)Math.Round(offsetY_cm / gridSize) * gridSize;
            offsetZ_cm = (float)Math.Round(offsetZ_cm / gridSize) * gridSize;

            if (DataContext is ViewModels.AntennaCardViewModel vm && vm.MainViewModel != null)
            {
                if (_draggedAntenna == "Base")
                {
                    // Offset Y is also written by the top-view drag, so both views edit the same
                    // value.
                    vm.MainViewModel.BaseOffsetY = offsetY_cm;
                    vm.MainViewModel.BaseOffsetZ = offsetZ_cm;
                }
                else if (_draggedAntenna == "Rover")
                {
                    vm.MainViewModel.RoverOffsetY = offsetY_cm;
                    vm.MainViewModel.RoverOffsetZ = offsetZ_cm;
                }
            }
            e.Handled = true;
        }

        private void OnSideCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_isDragging && _dragViewType == "Side")
            {
                // Mirrors the top-view release and ends only drags that began in the side view.
                e.Pointer.Capture(null);
                _isDragging = false;
                _draggedAntenna = null;
                e.Handled = true;
            }
        }
    }
}
