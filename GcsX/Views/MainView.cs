/*
 * Code-behind for the main view that routes keyboard, mouse-wheel and combo-box input to the view
 * model and exposes map helpers. OnKeyDown finds out first whether a TextBox has focus, then tries
 * the global hotkeys (undo/redo, write-all, reboot, search, open file, reset defaults) in a fixed
 * order, and finally falls back to plan-area undo/redo. The map helpers all reach the map through
 * GetMapControl: one renders it to a Base64 PNG and one describes the visible area in latitude and
 * longitude. OnWindowLoaded tells the view model that startup has finished and reports a
 * quarantined configuration.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GcsX.Models;
using GcsX.ViewModels;
using Mapsui;
using Mapsui.Nts;
using Mapsui.Styles;
using Mapsui.UI.Avalonia;
using Mapsui.Utilities;
using Mapsui.Tiling.Layers;
using System.IO;

namespace GcsX.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// 지도 조작을 전담하는 컨트롤러.
    /// </summary>
    internal MapController MapController { get; }

    /// <summary>
    /// Each branch sets e.Handled and returns as soon as it acts, so at most one action runs per
    /// key press. A hotkey whose command cannot execute falls through to the later checks.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel == null)
        {
            return;
        }

        // The focused element may be a part inside a TextBox's template rather than the TextBox
        // itself, so its visual parents are walked up to the root.
        var focusedVisual = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
        var focusedTextBox = false;
        for (Visual? current = focusedVisual; current != null; current = current.GetVisualParent())
        {
            if (current is TextBox)
            {
                focusedTextBox = true;
                break;
            }
        }

        // When a TextBox has focus and the policy gives the key to text input, every global hotkey
        // below is skipped and the key goes on to the plan-area checks.
        if (!(focusedTextBox && HotkeyFocusPolicy.ShouldYieldToTextInput(e.Key, e.KeyModifiers)))
        {
            // Allow Undo/Redo for Plan View and Parameter View
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                if (e.Key == Key.Z)
                {
                    // Ctrl+Z is routed by the active view: the plan's own undo stack in plan view,
                    // the parameter undo command in parameter view.
                    if (_viewModel.IsPlanView)
                    {
                        if (_viewModel.Plan != null && _viewModel.Plan.UndoCommand.CanExecute(null))
                        {
                            _viewModel.Plan.UndoCommand.Execute(null);
                            e.Handled = true;
                            return;
                        }
                    }
                    else if (_viewModel.IsParameterView && _viewModel.UndoParamCommand.CanExecute(null))
                    {
                        _viewModel.UndoParamCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                }
                else if (e.Key == Key.Y)
                {
                    if (_viewModel.IsPlanView)
                    {
                        if (_viewModel.Plan != null && _viewModel.Plan.RedoCommand.CanExecute(null))
                        {
                            _viewModel.Plan.RedoCommand.Execute(null);
                            e.Handled = true;
                            return;
                        }
                    }
                    else if (_viewModel.IsParameterView && _viewModel.RedoParamCommand.CanExecute(null))
                    {
                        _viewModel.RedoParamCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // If two configured hotkeys are the same, only the first match in this order runs:
            // write-all, reboot, search, open file, reset defaults.
            if (MatchesHotkey(e, _viewModel.WriteAllHotkey)
                && _viewModel.WriteAllModifiedCommand != null
                && _viewModel.WriteAllModifiedCommand.CanExecute(null))
            {
                _viewModel.WriteAllModifiedCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (MatchesHotkey(e, _viewModel.RebootHotkey) && _viewModel.IsConnected)
            {
                // The reboot button's click handler is reused with a null sender and fresh event
                // args, so the keyboard and the button follow the same path.
                OnRebootVehicleClick(null, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (MatchesHotkey(e, _viewModel.SearchHotkey))
            {
                // Called before the null check so that _parametersView can be available; if it is
                // still null, the key falls through to the next hotkey.
                EnsureParametersArea();
                if (_parametersView != null)
                {
                    _parametersView.FocusSearchBox();
                    e.Handled = true;
                    return;
                }
            }

            if (MatchesHotkey(e, _viewModel.OpenFileHotkey)
                && _viewModel.LoadFromFileCommand != null
                && _viewModel.LoadFromFileCommand.CanExecute(null))
            {
                _viewModel.LoadFromFileCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (MatchesHotkey(e, _viewModel.ResetDefaultsHotkey)
                && _viewModel.ResetDefaultsCommand != null
                && _viewModel.ResetDefaultsCommand.CanExecute(null))
            {
                _viewModel.ResetDefaultsCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Everything below affects only the mission plan, so it needs both a plan and a visible
        // plan area.
        if (_viewModel.Plan == null)
        {
            return;
        }

        if (!_viewModel.ShowPlanArea)
        {
            return;
        }

        var isMissionInputFocused = focusedTextBox;
        for (Visual? current = focusedVisual; current != null && !isMissionInputFocused; current = current.GetVisualParent())
        {
            if (current is TextBox textBox)
            {
                for (Visual? parent = textBox; parent != null; parent = parent.GetVisualParent())
                {
                    if (parent == this)
                    {
                        if (textBox.Name == "ChatInputTextBox" ||
                            textBox.Name == "MapSearchTextBox")
                        {
                            isMissionInputFocused = true;
                        }

                        break;
                    }
                }
            }
        }

        // A focused TextBox keeps Ctrl+Z and Ctrl+Y for its own text editing instead of the plan.
        if (isMissionInputFocused)
        {
            return;
        }

        // Reached when the command path above did not handle the key, for example when the plan
        // area is shown but IsPlanView is false. These calls skip the CanExecute check.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (e.Key == Key.Z)
            {
                _viewModel.Plan.Undo();
                e.Handled = true;
            }
            else if (e.Key == Key.Y)
            {
                _viewModel.Plan.Redo();
                e.Handled = true;
            }
        }
    }

    private void OnComboBoxPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The ComboBox opens its drop-down itself on the release; opening it here as well would
        // have the release close it again.
        if (sender is ComboBox)
        {
            // Marking the press handled stops the parent MenuItem from also reacting and closing
            // the menu.
            // Mark event as handled to prevent bubbling up to the MenuItem parent
            e.Handled = true;
        }
    }

    /// <summary>
    /// Choosing an item does not close the surrounding menu, so the submenu is closed here by hand.
    /// </summary>
    private void OnComboBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only react when an item is actually added.
        if (e.AddedItems.Count > 0)
        {
            // Explicitly close the parent menu popup
            var menuItem = this.FindControl<MenuItem>("RtspCameraMenuItem");
            if (menuItem != null)
            {
                menuItem.IsSubMenuOpen = false;
            }
        }
    }

    private Mapsui.UI.Avalonia.MapControl? GetActiveMapControl() => GetMapControl();

    private bool GetAutoCenterDroneChecked()
    {
        return _mapAreaView?.FindControl<CheckBox>("AutoCenterDroneChk")?.IsChecked == true;
    }

    /// <summary>
    /// The two hosted views are returned from their fields; any other name is looked up through
    /// FindControl in this control's name scope.
    /// </summary>
    private Control? GetHostTab(string name)
    {
        return name switch
        {
            "PlanView" => _planView,
            "MapAreaPanel" => _mapAreaView,
            _ => this.FindControl<Control>(name)
        };
    }

    private TopLevel? GetTopLevel() => TopLevel.GetTopLevel(this);

    private Control? FindSetupControl(string name) => this.FindControl<Control>(name);

    private Control? FindBodyControl(string name) => FindNamedDescendant(name);

    private Mapsui.UI.Avalonia.MapControl? GetActiveMap() => GetMapControl();

    /// <summary>
    /// The optional tuple is passed on as the profile hover marker's position; a null location
    /// passes null for both latitude and longitude.
    /// </summary>
    private void SetDroneLocation((double Lat, double Lon)? loc)
    {
        if (_mapController == null)
        {
            return;
        }

        _mapController.UpdateProfileHoverMarker(loc?.Lat, loc?.Lon);
    }

    /// <summary>
    /// The wheel here changes the sensitivity setting instead of scrolling. Only the sign of
    /// Delta.Y counts, so each event moves the value by exactly one step, and it stays within 1 to
    /// 20 (20 plus 1 stays 20). Marking the event handled keeps the wheel from reaching the
    /// controls below.
    /// </summary>
    private void MouseWheel_OnPreview(object? sender, PointerWheelEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        var deltaDir = e.Delta.Y > 0 ? 1 : e.Delta.Y < 0 ? -1 : 0;
        if (deltaDir != 0)
        {
            vm.MouseWheelSensitivity = Math.Clamp(vm.MouseWheelSensitivity + deltaDir, 1, 20);
            e.Handled = true;
        }
    }

    /// <summary>
    /// 지도 화면 캡처 (PNG 바이트 → Base64 문자열)
    /// AI 에이전트 비전 분석용
    /// </summary>
    private async Task<string?> CaptureMapImageBase64()
    {
        // Rendering a control into a bitmap must happen on the UI thread, so the whole capture
        // runs through the dispatcher and its result is awaited.
        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var mapControl = GetMapControl();
            if (mapControl == null) return null;

            try
            {
                var bounds = mapControl.Bounds;
                int width = (int)bounds.Width;
                int height = (int)bounds.Height;

                // A map that has not been laid out yet has zero bounds, so it is rendered at
                // 800×600 instead.
                if (width <= 0 || height <= 0)
                {
                    width = 800;
                    height = 600;
                }

                // At 96 DPI one pixel equals one device-independent unit, so the image matches the
                // control's size on screen.
                using var bitmap = new RenderTargetBitmap(
                    new PixelSize(width, height),
                    new Vector(96, 96));

                bitmap.Render(mapControl);

                using var ms = new System.IO.MemoryStream();
                bitmap.Save(ms);
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception)
            {
                // Any failure gives null, the same as having no map control, so callers have only
                // one "no image" case to handle.
                return null;
            }
        });
    }

    /// <summary>
    /// 현재 지도 뷰포트에서 보이는 경계 (위도/경도) 텍스트 형식으로 반환
    /// AI 에이전트: "지도에서 어디쯤 펼쳐져 있는지" 지리 좌표 해석용
    /// </summary>
    private string? GetMapViewportBoundsText()
    {
        var mapCtrl = GetMapControl();
        if (mapCtrl?.Map?.Navigator == null) return null;

        try
        {
            var viewport = mapCtrl.Map.Navigator.Viewport;
            // Viewport size in pixels times resolution (map units per pixel) gives the extent in
            // Spherical Mercator meters. For example, 800 px at resolution 2 spans 1600 m, so
            // halfWidth is 800.
            double halfWidth = (viewport.Width * viewport.Resolution) / 2.0;
            double halfHeight = (viewport.Height * viewport.Resolution) / 2.0;

            // Corners in Spherical Mercator
            var bottomLeft = Mapsui.Projections.SphericalMercator.ToLonLat(new MPoint(viewport.CenterX - halfWidth, viewport.CenterY - halfHeight));
            // ToLonLat returns X as longitude and Y as latitude, which is why the text prints Y
            // under Lat.
            var topRight = Mapsui.Projections.SphericalMercator.ToLonLat(new MPoint(viewport.CenterX + halfWidth, viewport.CenterY + halfHeight));
            var center = Mapsui.Projections.SphericalMercator.ToLonLat(new MPoint(viewport.CenterX, viewport.CenterY));

            return $"Map Viewport Bounds (WGS84 Lat/Lon):\n" +
                   $"- Center: Lat={center.Y:F6}, Lon={center.X:F6}\n" +
                   $"- Bottom-Left (Min): Lat={bottomLeft.Y:F6}, Lon={bottomLeft.X:F6}\n" +
                   $"- Top-Right (Max): Lat={topRight.Y:F6}, Lon={topRight.X:F6}\n" +
                   $"- Resolution: {viewport.Resolution:F2}\n";
        }
        catch (Exception ex)
        {
            // Errors come back as readable text instead of null, so the caller still gets a string
            // it can pass on.
            return $"Error querying map bounds: {ex.Message}";
        }
    }

    private void RefreshMapStatus()
    {
        // Parameter filters are only blinked while parameter columns are shown, because otherwise
        // they are not visible.
        _mapController?.UpdateMapHost();
        if (_viewModel?.ShowParameterColumns == true)
        {
            BlinkActiveFilters();
        }
    }

    private void OnWindowLoaded()
    {
        // Startup is marked complete when the window loads.
        _viewModel?.MarkStartupCompletedSafe();
        // The notice needs a dialog controller; without one the quarantine goes unreported here.
        if (_viewModel?.ConfigWasQuarantined == true && _dialogController != null)
        {
            // If no quarantined file name was recorded, the message shows this default name.
            var fileName = _viewModel.QuarantinedConfigFileName ?? "app_config.crash.bak";
            // The dialog task is discarded so loading does not wait for the user. The message says
            // that startup failed three times in a row, that the app ran with default settings,
            // and that the earlier settings are kept in the settings folder under fileName.
            _ = _dialogController.ShowMessageAsync(
                "설정 초기화됨",
                $"시작이 연속 {3}회 실패해, " +
                "설정이 원인일 가능성이 높다고 판단하고 기본값으로 실행했습니다.\n\n" +
                $"이전 설정은 settings 폴더의 {fileName} 로 그대로 보존되어 있습니다.",
                "확인");
        }
    }
}
