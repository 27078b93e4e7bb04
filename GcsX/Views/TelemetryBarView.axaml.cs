/*
 * Lets the user reorder telemetry status items by dragging them with the left mouse button, moving
 * entries of the view model's StatusItems collection as the pointer travels. A press on an item's
 * Border records the item and the start point, then captures the pointer to the enclosing
 * ItemsControl, so later move and release events arrive with that ItemsControl as sender. Moves
 * beyond a small threshold turn the press into a drag and compute a new index from the nearest
 * visible item, treating a separator item as the boundary between an upper and a lower row.
 * Release ends the drag, calls SaveLayout only if a drag happened, and clears the shared drag
 * state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Linq;
using GcsX.ViewModels;
using GcsX.Utils;

namespace GcsX.Views
{
    public partial class TelemetryBarView : UserControl
    {
        /// <summary>
        /// Pointer position at the press, relative to this view; later positions are compared with
        /// it to detect the drag threshold.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Stays false until the pointer moves more than 5 units on either axis after the press, so
        /// a plain click never reorders or saves.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Non-null only between a press and its release; the move and release handlers do nothing
        /// while it is null.
        /// </summary>
        private Border? _draggedBorder;
        /// <summary>
        /// The item under drag; it is excluded from the hit candidates so it can never target
        /// itself.
        /// </summary>
        private StatusItemViewModel? _draggedItem;

        private void OnTelemetryItemPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Items are identified through the Border's Tag, and presses on other elements are
            // ignored.
            if (sender is not Border border) return;
            if (border.Tag is not StatusItemViewModel item) return;

            // Don't allow dragging the separator
            if (item is SeparatorStatusItemViewModel) return;

            // Walk up to find the ItemsControl.
            // Avalonia ItemsControl creates a ContentPresenter for each item.
            var itemsControl = border.FindAncestorOfType<ItemsControl>();
            if (itemsControl == null) return;

            var point = e.GetCurrentPoint(this);
            if (!point.Properties.IsLeftButtonPressed) return;

            _dragStartPoint = point.Position;
            _draggedBorder = border;
            _draggedItem = item;
            _isDragging = false;

            // Capturing to the ItemsControl rather than the Border routes later moves there, and
            // the move handler requires its sender to be that ItemsControl.
            e.Pointer.Capture(itemsControl);
            e.Handled = true;
        }

        private void OnTelemetryItemPointerMoved(object? sender, PointerEventArgs e)
        {
            // Copied to a local so the lambdas below all see one fixed item.
            var draggedItem = _draggedItem;
            if (_draggedBorder == null || draggedItem == null) return;

            var currentPoint = e.GetCurrentPoint(this);
            // Once set, the flag stays true until release, so every later move recomputes the drop
            // position.
            if (!_isDragging)
            {
                double dx = Math.Abs(currentPoint.Position.X - _dragStartPoint.X);
                double dy = Math.Abs(currentPoint.Position.Y - _dragStartPoint.Y);
                if (dx > 5 || dy > 5)
                {
                    _isDragging = true;
                }
            }

            if (_isDragging)
            {
                if (DataContext is not MainViewModel vm) return;
                if (sender is not ItemsControl itemsControl) return;
                var itemsPanel = itemsControl.ItemsPanelRoot;
                if (itemsPanel == null) return;

                // Taken relative to the items panel, the same space as the presenters' Bounds used
                // for the centers.
                Point mousePos = e.GetPosition(itemsPanel);

                // Candidates are presenters of visible, laid-out items other than the dragged one,
                // and the separator is kept as a row marker.
                var presenters = itemsControl.GetVisualDescendants()
                    .OfType<ContentPresenter>()
                    .Where(c => c.Content is StatusItemViewModel soi &&
                                soi.IsVisible &&
                                soi != draggedItem &&
                                c.Bounds.Width > 0 &&
                                c.Bounds.Height > 0)
                    .Select(c => new
                    {
                        Presenter = c,
                        Item = (StatusItemViewModel)c.Content!,
                        Bounds = c.Bounds,
                        Center = new Point(c.Bounds.X + c.Bounds.Width / 2.0, c.Bounds.Y + c.Bounds.Height / 2.0)
                    })
                    .ToList();
                if (presenters.Count == 0) return;

                var separator = presenters.FirstOrDefault(c => c.Item is SeparatorStatusItemViewModel);
                // Index of the first separator in the whole collection, which splits the items
                // into those before it and those after it.
                int separatorIdx = separator != null ? vm.StatusItems.IndexOf(vm.StatusItems.FirstOrDefault(x => x is SeparatorStatusItemViewModel)!) : -1;

                if (separator != null && separatorIdx >= 0)
                {
                    double dropYCenter = separator.Center.Y;
                    // The separator's vertical center splits the rows: above it targets items
                    // before the separator, below it targets items after.
                    bool isInUpperRow = mousePos.Y < dropYCenter;

                    int oldIdx = vm.StatusItems.IndexOf(draggedItem);
                    if (oldIdx < 0) return;

                    int targetIdx;
                    if (isInUpperRow)
                    {
                        var upperRow = presenters
                            .Where(c => vm.StatusItems.IndexOf(c.Item) < separatorIdx)
                            .ToList();

                        if (upperRow.Count == 0)
                        {
                            // With no other item in the upper row, the dragged item goes to the
                            // start of the list.
                            targetIdx = 0;
                        }
                        else
                        {
                            // The nearest item by squared distance between the pointer and its
                            // center wins, and the pointer's side of that center decides before or
                            // after.
                            var closest = upperRow.OrderBy(c =>
                            {
                                double dx = mousePos.X - c.Center.X;
                                double dy = mousePos.Y - c.Center.Y;
                                return dx * dx + dy * dy;
                            }).First();

                            int idx = vm.StatusItems.IndexOf(closest.Item);
                            targetIdx = idx;
                            if (mousePos.X > closest.Center.X)
                            {
                                targetIdx = idx + 1;
                            }
                        }
                    }
                    else
                    {
                        var lowerRow = presenters
                            .Where(c => vm.StatusItems.IndexOf(c.Item) > separatorIdx)
                            .ToList();

                        if (lowerRow.Count == 0)
                        {
                            // With no other item in the lower row, the dragged item goes just
                            // after the separator.
                            targetIdx = separatorIdx + 1;
                        }
                        else
                        {
                            var closest = lowerRow.OrderBy(c =>
                            {
                                double dx = mousePos.X - c.Center.X;
                                double dy = mousePos.Y - c.Center.Y;
                                return dx * dx + dy * dy;
                            }).First();

                            int idx = vm.StatusItems.IndexOf(closest.Item);
                            targetIdx = idx;
                            if (mousePos.X > closest.Center.X)
                            {
                                targetIdx = idx + 1;
                            }
                        }
                    }

                    // If moving forward in the list, adjust because the dragged item will be removed from oldIdx
                    if (targetIdx > oldIdx)
                    {
                        // With [A,B,C,D], dragging A (index 0) to the right of C (index 2) gives
                        // 3, decremented to 2; Move(0,2) yields [B,C,A,D], with A after C.
                        targetIdx--;
                    }

                    // Skips no-op moves; the move runs on every pointer event, so the list
                    // reorders live while dragging.
                    if (oldIdx != targetIdx && targetIdx >= 0 && targetIdx < vm.StatusItems.Count)
                    {
                        vm.StatusItems.Move(oldIdx, targetIdx);
                    }
                }
                else
                {
                    // Single row layout
                    var closest = presenters.OrderBy(c =>
                    {
                        // The separator is scored by vertical distance alone, so its horizontal
                        // position never matters; other items use the full squared distance.
                        double dy = mousePos.Y - c.Center.Y;
                        if (c.Item is SeparatorStatusItemViewModel)
                        {
                            return dy * dy;
                        }
                        else
                        {
                            double dx = mousePos.X - c.Center.X;
                            return dx * dx + dy * dy;
                        }
                    }).First();

                    int oldIdx = vm.StatusItems.IndexOf(draggedItem);
                    int closestIdx = vm.StatusItems.IndexOf(closest.Item);

                    if (oldIdx >= 0 && closestIdx >= 0)
                    {
                        int targetIdx = closestIdx;
                        if (closest.Item is SeparatorStatusItemViewModel)
                        {
                            // If we are hovering exactly over/near the separator in single row drag
                            if (mousePos.Y > closest.Center.Y)
                            {
                                // A pointer below the separator's center places the item after it.
                                targetIdx = closestIdx + 1;
                            }
                        }
                        else
                        {
                            if (mousePos.X > closest.Center.X)
                            {
                                targetIdx = closestIdx + 1;
                            }
                        }

                        // If moving forward in the list, adjust because the dragged item will be removed from oldIdx
                        if (targetIdx > oldIdx)
                        {
                            targetIdx--;
                        }

                        if (oldIdx != targetIdx && targetIdx >= 0 && targetIdx < vm.StatusItems.Count)
                        {
                            vm.StatusItems.Move(oldIdx, targetIdx);
                        }
                    }
                }
            }
        }

        private void OnTelemetryItemPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_draggedBorder != null)
            {
                // Releasing the capture returns pointer events to normal routing.
                e.Pointer.Capture(null);
                // A drag may have reordered the items; the new order is saved.
                if (_isDragging) SaveLayout();
                // Clearing the border disarms the move handler until the next press.
                _draggedBorder = null;
                _draggedItem = null;
                _isDragging = false;
                e.Handled = true;
            }
        }
    }
}
