/*
 * Handles mouse, wheel and keyboard input on the map control and keeps the favorites and
 * location-pin layers in step with the view model. The pressed, moved and released handlers share
 * state. _leftPressPending, _leftPressPos and _leftDragged decide whether a release counts as a
 * click, which ResolveClickedLocation then handles. Hovering a waypoint sets _hoverWp and arms
 * _dragArmed, and a press turns that into _draggingWp with panning locked until release; favorites
 * drag the same way through _draggingFav. Hit tests project each lat/lon to Mercator and then to
 * screen pixels, and pick the nearest marker inside a fixed pixel radius.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using GcsX.Models;
using GcsX.ViewModels;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Manipulations;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Styles.Thematics;
using Mapsui.UI.Avalonia;
using MapsuiBrush = Mapsui.Styles.Brush;
using MapsuiColor = Mapsui.Styles.Color;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace GcsX.Views;

internal sealed partial class MapController
{
        /// <summary>
        /// Creates one 500 ms dispatcher timer on first use and attaches its handler only then.
        /// Later calls just restart the timer if it is stopped, so the handler never stacks.
        /// </summary>
        private void StartBlinkTimer()
        {
            if (_blinkTimer == null)
            {
                _blinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _blinkTimer.Tick += (s, e) =>
                {
                    // The timer stops itself as soon as there is no view model or live vehicle
                    // state exists, so blinking happens only while the vehicle has no live state.
                    if (ViewModel == null || ViewModel.HasLiveVehicleState)
                    {
                        StopBlinkTimer();
                        return;
                    }
                    _blinkVisible = !_blinkVisible;
                    if (_blinkVisible)
                    {
                        UpdateDroneMarker();
                    }
                    else
                    {
                        // On the hidden half of the blink the layer is emptied, and the cached
                        // feature and style are nulled with it so that nothing still refers to a
                        // feature that is no longer in the layer.
                        DroneLayer.Clear();
                        _droneFeature = null;
                        _cachedDroneStyle = null;
                        DroneLayer.DataHasChanged();
                        _getMap()?.RefreshGraphics();
                    }
                };
            }
            if (!_blinkTimer.IsEnabled) _blinkTimer.Start();
        }

        /// <summary>
        /// Only stops the timer; the instance and its handler stay so StartBlinkTimer can reuse
        /// them.
        /// </summary>
        private void StopBlinkTimer()
        {
            if (_blinkTimer != null && _blinkTimer.IsEnabled) _blinkTimer.Stop();
        }

        /// <summary>
        /// Returns the nearest waypoint whose screen position is strictly less than 16 px from
        /// screenPos, or null. minDist starts at 16 and shrinks with each closer hit, so on equal
        /// distances the earlier waypoint wins. For example, markers at 10 px and 12 px give the 10
        /// px one, and a marker at exactly 16 px is missed. Waypoints whose IsMapWaypoint is false
        /// are never hit.
        /// </summary>
        private WaypointItem HitTestWaypointMarker(MapControl map, Point screenPos)
        {
            if (ViewModel == null || map.Map?.Navigator == null) return null;
            var vp = map.Map.Navigator.Viewport;
            WaypointItem closest = null; double minDist = 16;
            foreach (var wp in ViewModel.Waypoints)
            {
                if (!wp.IsMapWaypoint) continue;
                // MPoint takes longitude as X and latitude as Y, matching Mercator x/y order.
                var merc = SphericalMercator.FromLonLat(new MPoint(wp.Longitude, wp.Latitude));
                var scr = ViewportExtensions.WorldToScreen(vp, merc.X, merc.Y);
                var d = Math.Sqrt(Math.Pow(scr.X - screenPos.X, 2) + Math.Pow(scr.Y - screenPos.Y, 2));
                if (d < minDist) { minDist = d; closest = wp; }
            }
            return closest;
        }

        /// <summary>
        /// Returns early when the hover target is unchanged, so mouse moves over the same marker
        /// don't reset the cursor or rebuild the layer. _dragArmed simply mirrors whether a
        /// waypoint is hovered. The layer is redrawn whenever the old or new state is armed, and
        /// that includes moving straight from one waypoint to another.
        /// </summary>
        private void SetHoverWaypoint(WaypointItem wp, MapControl map)
        {
            if (wp == _hoverWp) return;
            var wasArmed = _dragArmed;
            _hoverWp = wp;
            _dragArmed = wp != null;
            map.Cursor = wp != null ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) : Avalonia.Input.Cursor.Default;
            if (_dragArmed || wasArmed) UpdateWaypointsLayer();
        }

        private void SetHoverFavorite(FavoriteLocation fav, MapControl map)
        {
            if (fav == _hoverFav) return;
            _hoverFav = fav;
            // Leaving a favorite resets the cursor only when no waypoint is hovered, so it doesn't
            // override the waypoint hand cursor set by SetHoverWaypoint.
            if (fav != null) map.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
            else if (_hoverWp == null) map.Cursor = Avalonia.Input.Cursor.Default;
            UpdateFavoritesLayer();
        }

        /// <summary>
        /// Ends whichever drag is active by unlocking the pan set on press and resetting the
        /// cursor. A waypoint drag also closes its undo state, and a favorite drag saves the
        /// config. A pending left press is treated as a click only if no drag ended here and the
        /// pointer never moved past ClickMoveThreshold while held.
        /// </summary>
        private void OnMapPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            bool wasDragAction = false;

            if (_draggingWp != null)
            {
                _draggingWp = null; _dragArmed = false; _hoverWp = null;
                if (sender is MapControl endMc)
                {
                    if (endMc.Map?.Navigator != null) endMc.Map.Navigator.PanLock = false;
                    endMc.Cursor = Avalonia.Input.Cursor.Default;
                }
                // Closes the undo state opened by StartDragUndoState in OnMapPointerPressed, so
                // the whole drag is one undo step.
                _viewModel?.Plan?.EndDragUndoState();
                UpdateWaypointsLayer(); e.Handled = true;
                wasDragAction = true;
            }

            bool droppedFav = _draggingFav != null;
            if (_draggingFav != null)
            {
                _draggingFav = null;
                if (sender is MapControl favMc)
                {
                    if (favMc.Map?.Navigator != null) favMc.Map.Navigator.PanLock = false;
                    favMc.Cursor = Avalonia.Input.Cursor.Default;
                }
                ViewModel?.SaveAppConfig();
                e.Handled = true;
                wasDragAction = true;
            }

            if (_leftPressPending)
            {
                // The pending flag is cleared on every release, so a later release without a new
                // press can't resolve a click again.
                _leftPressPending = false;
                if (!wasDragAction && !droppedFav && !_leftDragged && sender is MapControl mapClick)
                    ResolveClickedLocation(mapClick, _leftPressPos);
            }
        }

        /// <summary>
        /// Handles a click in priority order. In plan view with survey draw mode on, the click adds
        /// a survey vertex and nothing else happens. A hit on the drone pins the drone's position.
        /// A hit on a waypoint marker does nothing here. Any other click pins the clicked
        /// coordinate and starts a reverse lookup of the place.
        /// </summary>
        private void ResolveClickedLocation(MapControl mapControl, Avalonia.Point screenPos)
        {
            if (ViewModel == null) return;

            // Survey draw mode (plan view): route the click to the survey
            // state machine instead of pin/panel logic.
            if (_surveyDrawMode && ViewModel.IsPlanView && mapControl.Map?.Navigator?.Viewport is { } surveyVp)
            {
                var mercS = ViewportExtensions.ScreenToWorld(mapControl.Map.Navigator.Viewport, screenPos.X, screenPos.Y);
                if (mercS != null)
                {
                    // ToLonLat returns longitude first, and the deconstruction keeps that order
                    // before AddSurveyVertex receives lat, lon.
                    var (sLon, sLat) = SphericalMercator.ToLonLat(mercS.X, mercS.Y);
                    AddSurveyVertex(sLat, sLon);
                }
                return;
            }

            if (HitTestDrone(mapControl, screenPos))
            {
                var lat = ViewModel.DroneLatitude;
                var lon = ViewModel.DroneLongitude;
                // A drone position of exactly (0, 0) is treated as having no fix, so no pin is
                // placed.
                if (lat != 0 || lon != 0)
                {
                    UpdateLocationPin(lat, lon, true);
                    // Called without awaiting, so the click handler returns at once while the
                    // lookup runs.
                    ViewModel.MapSearch.ResolveLocationAsync(lat, lon);
                }
                return;
            }

            // Clicks on a waypoint marker are consumed without moving the pin; the press handler
            // has already selected that waypoint.
            if (HitTestWaypointMarker(mapControl, screenPos) != null) return;

            if (mapControl.Map?.Navigator?.Viewport is { } viewport)
            {
                var merc = ViewportExtensions.ScreenToWorld(mapControl.Map.Navigator.Viewport, screenPos.X, screenPos.Y);
                if (merc != null)
                {
                    var (lon, lat) = SphericalMercator.ToLonLat(merc.X, merc.Y);
                    UpdateLocationPin(lat, lon, true);
                    ViewModel.MapSearch.ResolveLocationAsync(lat, lon);
                }
            }
        }

        /// <summary>
        /// While a waypoint or favorite is being dragged, its coordinates follow the pointer and
        /// the event is handled. Otherwise, holding the left button counts as panning and may mark
        /// the pending click as dragged, while moving with no button updates hover state. Each pass
        /// that reaches the end also updates the displayed mouse coordinates.
        /// </summary>
        private void OnMapPointerMoved(object sender, PointerEventArgs e)
        {
            if (ViewModel == null) return;
            if (sender is not MapControl mapControl) return;
            var pos = e.GetPosition(mapControl);

            if (_draggingWp != null)
            {
                if (mapControl.Map?.Navigator?.Viewport is { } viewport)
                {
                    var windowPos = new MPoint(pos.X, pos.Y);
                    var merc = ViewportExtensions.ScreenToWorld(mapControl.Map.Navigator.Viewport, windowPos.X, windowPos.Y);
                    if (merc != null)
                    {
                        var (lon, lat) = SphericalMercator.ToLonLat(merc.X, merc.Y);
                        _draggingWp.Latitude = lat; _draggingWp.Longitude = lon;
                    }
                    // Handled and return sit inside the viewport check; if the map has no
                    // viewport, the event falls through to the normal path below.
                    e.Handled = true; return;
                }
            }

            if (_draggingFav != null)
            {
                if (mapControl.Map?.Navigator?.Viewport is { } vpF)
                {
                    var windowPosF = new MPoint(pos.X, pos.Y);
                    var mercF = ViewportExtensions.ScreenToWorld(mapControl.Map.Navigator.Viewport, windowPosF.X, windowPosF.Y);
                    if (mercF != null)
                    {
                        var (lonF, latF) = SphericalMercator.ToLonLat(mercF.X, mercF.Y);
                        _draggingFav.Latitude = latF; _draggingFav.Longitude = lonF;
                        UpdateFavoritesLayer();
                    }
                    e.Handled = true; return;
                }
            }

            // The profiler timestamp is read only when debug info is shown; otherwise 0 is kept
            // and never used.
            var sw = _showDebugInfo ? _panProfiler.ElapsedTicks : 0L;
            var props = e.GetCurrentPoint(mapControl);
            if (props.Properties.IsLeftButtonPressed)
            {
                // Panning in progress - count it as user activity.
                NotifyUserInteraction();
                // track drag movement distance for the pending left-press
                if (_leftPressPending && !_leftDragged)
                {
                    var ddx = pos.X - _leftPressPos.X;
                    var ddy = pos.Y - _leftPressPos.Y;
                    // Compares squared distances so no square root is needed. A move of (3, 4) is
                    // 25 squared pixels (5 px) and marks the press as dragged once that exceeds
                    // ClickMoveThreshold squared. The flag stays set until the next press.
                    if ((ddx * ddx + ddy * ddy) > ClickMoveThreshold * ClickMoveThreshold) _leftDragged = true;
                }
            }
            else
            {
                var hit = HitTestWaypointMarker(mapControl, pos);
                SetHoverWaypoint(hit, mapControl);
                // Favorites are hit-tested only when no waypoint is under the cursor, so waypoint
                // hover wins and any favorite hover is cleared.
                var favHit = hit == null ? HitTestFavorite(mapControl, pos) : null;
                SetHoverFavorite(favHit, mapControl);
            }

            if (mapControl.Map?.Navigator?.Viewport is { } viewport2)
            {
                var windowPos = new MPoint(pos.X, pos.Y);
                var merc = ViewportExtensions.ScreenToWorld(mapControl.Map.Navigator.Viewport, windowPos.X, windowPos.Y);
                if (merc != null)
                {
                    var (lon, lat) = SphericalMercator.ToLonLat(merc.X, merc.Y);
                    // Rounding to 6 decimals (about 0.1 m of latitude) and comparing with the last
                    // values means the view model properties are set only when the shown
                    // coordinate changes, not on every sub-precision move.
                    var roundedLat = Math.Round(lat, 6);
                    var roundedLon = Math.Round(lon, 6);
                    if (roundedLat != _lastMouseLat) { _lastMouseLat = roundedLat; ViewModel.MouseLatitude = roundedLat; }
                    if (roundedLon != _lastMouseLon) { _lastMouseLon = roundedLon; ViewModel.MouseLongitude = roundedLon; }
                }
            }
            if (_showDebugInfo)
                _panProfiler.RecordSample(sw);
        }

        /// <summary>
        /// Uses a 24 px hit radius, wider than the 16 px used for waypoints and favorites. A drone
        /// at exactly (0, 0) counts as absent.
        /// </summary>
        private bool IsMouseOverDrone(MapControl map, Point screenPos)
        {
            if (ViewModel == null || map.Map?.Navigator == null) return false;
            var lat = ViewModel.DroneLatitude;
            var lon = ViewModel.DroneLongitude;
            if (lat == 0 && lon == 0) return false;

            var vp = map.Map.Navigator.Viewport;
            var merc = SphericalMercator.FromLonLat(new MPoint(lon, lat));
            var scr = ViewportExtensions.WorldToScreen(vp, merc.X, merc.Y);
            var d = Math.Sqrt(Math.Pow(scr.X - screenPos.X, 2) + Math.Pow(scr.Y - screenPos.Y, 2));
            return d < 24;
        }

        /// <summary>
        /// The out values hold the home coordinates even when the result is false because the
        /// cursor is too far away, and are 0 only when there is no view model. Callers should read
        /// them only on true.
        /// </summary>
        private bool IsMouseOverHome(MapControl map, Point screenPos, out double lat, out double lon)
        {
            lat = 0; lon = 0;
            if (ViewModel == null || map.Map?.Navigator == null) return false;
            lat = ViewModel.HomeLatitude;
            lon = ViewModel.HomeLongitude;
            if (lat == 0 && lon == 0) return false;

            var vp = map.Map.Navigator.Viewport;
            var merc = SphericalMercator.FromLonLat(new MPoint(lon, lat));
            var scr = ViewportExtensions.WorldToScreen(vp, merc.X, merc.Y);
            var d = Math.Sqrt(Math.Pow(scr.X - screenPos.X, 2) + Math.Pow(scr.Y - screenPos.Y, 2));
            return d < 24;
        }

        private void OnMapPointerWheelChanged(object sender, PointerWheelEventArgs e)
        {
            // Counts as user activity on every wheel event, even ones left unhandled because there
            // is no navigator or view model.
            NotifyUserInteraction();
            if (sender is MapControl map)
            {
                if (map.Map?.Navigator != null && ViewModel != null)
                {
                    e.Handled = true;
                    var screenPos = e.GetPosition(map);
                    // NaN marks that no marker is under the cursor.
                    double targetLat = double.NaN, targetLon = double.NaN;
                    // Anchor wheel-zoom on whichever marker the cursor is over:
                    // drone first, then waypoints, home and favorites.
                    if (IsMouseOverDrone(map, screenPos))
                    {
                        targetLat = ViewModel.DroneLatitude; targetLon = ViewModel.DroneLongitude;
                    }
                    else if (HitTestWaypointMarker(map, screenPos) is { } hitWp)
                    {
                        targetLat = hitWp.Latitude; targetLon = hitWp.Longitude;
                    }
                    else if (IsMouseOverHome(map, screenPos, out double hLat, out double hLon))
                    {
                        targetLat = hLat; targetLon = hLon;
                    }
                    else if (HitTestFavorite(map, screenPos) is { } hitFav)
                    {
                        targetLat = hitFav.Latitude; targetLon = hitFav.Longitude;
                    }

                    // Zooming about the marker's own screen position keeps that marker fixed on
                    // screen as the scale changes; otherwise the zoom centres on the cursor.
                    ScreenPosition zoomPos;
                    if (!double.IsNaN(targetLat) && !double.IsNaN(targetLon))
                    {
                        var targetMerc = SphericalMercator.FromLonLat(new MPoint(targetLon, targetLat));
                        var worldScreen = ViewportExtensions.WorldToScreen(map.Map.Navigator.Viewport, targetMerc.X, targetMerc.Y);
                        zoomPos = new Mapsui.Manipulations.ScreenPosition(worldScreen.X, worldScreen.Y);
                    }
                    else
                    {
                        zoomPos = new Mapsui.Manipulations.ScreenPosition(screenPos.X, screenPos.Y);
                    }

                    // Deltas are scaled and summed, and only the whole part zooms while the
                    // fractional remainder carries over. With sensitivity 10 each notch adds 0.5,
                    // so the first notch does nothing and the second zooms by 1 and leaves 0. The
                    // int cast truncates toward zero, so -1.5 zooms by -1 and keeps -0.5.
                    double sensitivity = ViewModel.MouseWheelSensitivity / 20.0;
                    _wheelDeltaAccumulator += e.Delta.Y * sensitivity;
                    int discreteDelta = (int)_wheelDeltaAccumulator;

                    if (discreteDelta != 0)
                    {
                        _wheelDeltaAccumulator -= discreteDelta;
                        map.Map.Navigator.MouseWheelZoom(discreteDelta, zoomPos);
                        map.RefreshGraphics();
                    }
                }
            }
        }

        /// <summary>
        /// A left press records the pending-click state, selects any waypoint under the cursor, and
        /// starts a drag. A waypoint drag starts only if that waypoint was already armed by hover;
        /// failing that, a favorite drag starts on any favorite under the cursor. A right press
        /// records a coordinate for the context menu and assigns the menu for the current view.
        /// </summary>
        private void OnMapPointerPressed(object sender, PointerPressedEventArgs e)
        {
            var props = e.GetCurrentPoint(sender as Avalonia.Visual);
            if (props.Properties.IsLeftButtonPressed)
            {
                // map interaction - count it as user activity
                NotifyUserInteraction();
                // remember press position / pending state for click resolution on release
                if (sender is MapControl sMc)
                {
                    // Gives the map keyboard focus and records where the press began, so the
                    // release and move handlers can tell a click from a pan.
                    sMc.Focus();
                    _leftPressPos = e.GetPosition(sMc);
                    _leftPressPending = true;
                    _leftDragged = false;
                }
                if (sender is MapControl wClick)
                {
                    if (HitTestWaypointMarker(wClick, e.GetPosition(wClick)) is { } wpClick)
                    {
                        // A click on a waypoint marker selects that waypoint.
                        SelectingFromMap = true;
                        // SelectingFromMap is raised only for the duration of the call, and
                        // finally clears it even if selection throws.
                        try { ViewModel?.TriggerSelectWaypoint(wpClick); }
                        finally { SelectingFromMap = false; }
                    }
                }
                if (_dragArmed && _hoverWp != null)
                {
                    if (sender is MapControl mcDrag)
                    {
                        var hit = HitTestWaypointMarker(mcDrag, e.GetPosition(mcDrag));
                        // The press must hit the same waypoint that hover armed, so a hover that
                        // is stale after the map moved can't start dragging a different marker.
                        if (hit != null && hit == _hoverWp)
                        {
                            _draggingWp = _hoverWp;
                            // PanLock stops the map panning while the marker follows the pointer;
                            // OnMapPointerReleased unlocks it.
                            if (mcDrag.Map?.Navigator != null) mcDrag.Map.Navigator.PanLock = true;
                            _viewModel?.Plan?.StartDragUndoState();
                            // _leftPressPending stays true here, but the release handler sees the
                            // drag and skips click resolution.
                            e.Handled = true; return;
                        }
                    }
                }
                if (_draggingWp == null)
                {
                    // Start dragging the favorite under the cursor, if any.
                    if (sender is MapControl mcFav)
                    {
                        // Favorite drags need no hover arming; any favorite within 16 px of the
                        // press is picked up immediately.
                        var hitFav = HitTestFavorite(mcFav, e.GetPosition(mcFav));
                        if (hitFav != null)
                        {
                            _draggingFav = hitFav;
                            if (mcFav.Map?.Navigator != null) mcFav.Map.Navigator.PanLock = true;
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }
            else if (props.Properties.IsRightButtonPressed)
            {
                if (sender is MapControl map)
                {
                    if (map.Map?.Navigator?.Viewport is { } viewport)
                    {
                        var pos = e.GetPosition(map);
                        var hitFav = HitTestFavorite(map, pos);
                        // A right-click on a favorite records the favorite's exact position rather
                        // than the cursor position.
                        if (hitFav != null)
                        {
                            _rightClickLat = hitFav.Latitude;
                            _rightClickLon = hitFav.Longitude;
                        }
                        else
                        {
                            var merc = ViewportExtensions.ScreenToWorld(map.Map.Navigator.Viewport, pos.X, pos.Y);
                            if (merc != null)
                            {
                                var (lon, lat) = SphericalMercator.ToLonLat(merc.X, merc.Y);
                                _rightClickLat = lat;
                                _rightClickLon = lon;
                            }
                        }

                        // Right-click shows the plan or map context menu.
                        if (ViewModel != null)
                        {
                            // The menu is chosen by the current view. If that menu field is null,
                            // nothing is assigned and map.ContextMenu keeps whatever it held
                            // before.
                            if (ViewModel.IsPlanView)
                            {
                                if (_planContextMenu != null)
                                {
                                    map.ContextMenu = _planContextMenu;
                                    UpdatePlanContextMenu(map, pos);
                                }
                            }
                            else
                            {
                                if (_mapContextMenu != null)
                                {
                                    map.ContextMenu = _mapContextMenu;
                                    UpdateMapContextMenu(map, pos);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In plan view only, a Ctrl+left press or the second press of a double left click adds a
        /// waypoint at the pointer. Other presses return without marking the event handled, so the
        /// general press handler still treats them normally.
        /// </summary>
        private void OnPlanMapPointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (ViewModel == null) return;
            if (!ViewModel.IsPlanView) return;

            if (sender is not MapControl map) return;

            var props = e.GetCurrentPoint(map);
            // ctrl+click OR a double left-click adds a waypoint
            var singleLeftCtrl = props.Properties.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Control);
            // ClickCount is 2 only on the second press, so the first press of a double click has
            // already gone through normal press handling.
            var dblLeft = props.Properties.IsLeftButtonPressed && e.ClickCount == 2;
            if (!singleLeftCtrl && !dblLeft) return;

            var pos = e.GetPosition(map);
            if (map.Map?.Navigator?.Viewport is { } viewport)
            {
                var windowPos = new MPoint(pos.X, pos.Y);
                var merc = ViewportExtensions.ScreenToWorld(map.Map.Navigator.Viewport, windowPos.X, windowPos.Y);
                if (merc != null)
                {
                    var (lon, lat) = SphericalMercator.ToLonLat(merc.X, merc.Y);
                    ViewModel.AddWaypointAt(lat, lon);
                    // Clearing the pending flag stops the release from treating this press as a
                    // click that would move the location pin.
                    _leftPressPending = false; // avoid the release resolve stealing the new waypoint
                    e.Handled = true;
                }
            }
        }

        private void OnMapKeyDown(object sender, KeyEventArgs e)
        {
            if (ViewModel == null) return;
            if (!ViewModel.IsPlanView) return;

            // Press + to add a waypoint at the selected pin.
            if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                // A NaN pin coordinate counts as no pin, as does a pin marked invisible, so the
                // key does nothing without a visible, valid pin.
                if (_isSelectedPinVisible && !double.IsNaN(_selectedPinLat) && !double.IsNaN(_selectedPinLon))
                {
                    ViewModel.AddWaypointAt(_selectedPinLat, _selectedPinLon);
                    // Clear the search list / map pin after insertion.
                    ViewModel.MapSearch.ClearCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// The pin is always redrawn, with the fly flag used as its visibility; only when fly is
        /// true does the map also recentre on the point.
        /// </summary>
        private void OnRequestMapFlyAndPin(object sender, (double lat, double lon, bool fly, string? label) req)
        {
            UpdateLocationPin(req.lat, req.lon, req.fly, req.label);
            if (req.fly)
            {
                var map = _getMap();
                if (map != null)
                {
                    // This FromLonLat overload returns an (x, y) tuple, again in longitude-first
                    // order.
                    var (mx, my) = SphericalMercator.FromLonLat(req.lon, req.lat);
                    // Animate the recenter over 500 ms instead of an instant jump.
                    map.Map!.Navigator.CenterOn(new MPoint(mx, my), 500);
                    map.RefreshGraphics();
                }
            }
        }

        /// <summary>
        /// Recentres with the same 500 ms animation but leaves the pin alone, and returns early if
        /// there is no navigator.
        /// </summary>
        private void OnRequestCenterOnLocation(double lat, double lon)
        {
            var map = _getMap();
            if (map?.Map?.Navigator == null) return;
            var (mx, my) = SphericalMercator.FromLonLat(lon, lat);
            map.Map!.Navigator.CenterOn(new MPoint(mx, my), 500);
            map.RefreshGraphics();
        }

        /// <summary>
        /// Any change to the favorites collection rebuilds the whole layer rather than patching
        /// single features.
        /// </summary>
        private void OnFavoritesCollectionChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) { UpdateFavoritesLayer(); }
        /// <summary>
        /// Rebuilds the layer from scratch with one point per favorite: a star image, a name label
        /// and, when hovered or dragged, a white 1.25-scale ring drawn first. Each feature stores
        /// its favorite under the "fav" key. Favorite drags call this on every pointer move, so the
        /// cost grows with the number of favorites.
        /// </summary>
        public void UpdateFavoritesLayer()
        {
            if (FavoritesLayer == null) return;
            FavoritesLayer.Clear();
            if (ViewModel != null)
            {
                foreach (var fav in ViewModel.Favorites)
                {
                    var pt = new PointFeature(SphericalMercator.FromLonLat(new MPoint(fav.Longitude, fav.Latitude)));
                    pt["fav"] = fav;
                    var hot = (fav == _hoverFav || fav == _draggingFav);
                    if (hot)
                    {
                        pt.Styles.Add(new SymbolStyle { SymbolScale = 1.25, SymbolType = SymbolType.Ellipse, Fill = null, Outline = new Mapsui.Styles.Pen(MapColor.Parse("#FFFFFF"), 3) });
                    }
                    pt.Styles.Add(new ImageStyle { Image = FavoriteStarSvg, SymbolScale = 1.8 });
                    pt.Styles.Add(new LabelStyle { Text = fav.Name, ForeColor = MapsuiColor.White, BackColor = new MapsuiBrush(MapsuiColor.FromArgb(150, 20, 20, 24)), Font = new Mapsui.Styles.Font { Size = 9 }, HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center, VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Top, Offset = new Offset(0, -16) });
                    FavoritesLayer.Add(pt);
                }
            }
            FavoritesLayer.DataHasChanged();
            // RefreshData and RefreshGraphics both run only when a map control exists.
            var map = _getMap(); map?.RefreshData(ChangeType.Discrete); if (map == null) return; map.RefreshGraphics();
        }

        /// <summary>Nearest favorite within hit radius, or null.</summary>
        private FavoriteLocation HitTestFavorite(MapControl map, Point screenPos)
        {
            // Follows the same strict 16 px, nearest-wins rule as HitTestWaypointMarker, but no
            // favorite is filtered out.
            if (ViewModel == null || map.Map?.Navigator == null) return null;
            var vp = map.Map.Navigator.Viewport;
            FavoriteLocation closest = null; double minDist = 16;
            foreach (var fav in ViewModel.Favorites)
            {
                var merc = SphericalMercator.FromLonLat(new MPoint(fav.Longitude, fav.Latitude));
                var scr = ViewportExtensions.WorldToScreen(vp, merc.X, merc.Y);
                var d = Math.Sqrt(Math.Pow(scr.X - screenPos.X, 2) + Math.Pow(scr.Y - screenPos.Y, 2));
                if (d < minDist) { minDist = d; closest = fav; }
            }
            return closest;
        }

        /// <summary>
        /// Catches any exception from the dialog or the save and shows it in PlanStatusText,
        /// because an exception escaping an async void method would go to the synchronization
        /// context rather than back to the caller.
        /// </summary>
        private async void RenameFavoriteAsync(FavoriteLocation fav)
        {
            try { await RenameFavoriteCoreAsync(fav); }
            catch (Exception ex) { if (ViewModel != null) ViewModel.PlanStatusText = "즐겨찾기 이름 변경 실패: " + ex.Message; }
        }
        private async Task RenameFavoriteCoreAsync(FavoriteLocation fav)
        {
            if (fav == null) return;
            // The dialog needs an owning Window; if the map is not hosted in one, the rename does
            // nothing.
            var mc = _getMap(); var top = TopLevel.GetTopLevel(mc) as Window; if (top == null) return;
            var dialog = new TextInputDialog("Enter favorite name", fav.Name);
            var result = await dialog.ShowDialog<string>(top);
            // A null, empty or whitespace result leaves the name unchanged. Otherwise the trimmed
            // name is stored, the layer is redrawn and the config is saved.
            if (!string.IsNullOrWhiteSpace(result)) { fav.Name = result.Trim(); UpdateFavoritesLayer(); ViewModel?.SaveAppConfig(); }
        }

        /// <summary>
        /// The pin fields are stored before the layer check, so OnMapKeyDown can still use the pin
        /// coordinates even when LocationPinLayer is null.
        /// </summary>
        public void UpdateLocationPin(double lat, double lon, bool visible, string? label = null)
        {
            _selectedPinLat = lat;
            _selectedPinLon = lon;
            _isSelectedPinVisible = visible;

            if (LocationPinLayer == null) return;
            LocationPinLayer.Clear();
            if (visible)
            {
                var pin = new PointFeature(SphericalMercator.FromLonLat(lon, lat));
                // RelativeOffset moves the pin image vertically by half its own height relative to
                // the point, and the optional label sits further out at offset -42.
                pin.Styles.Add(new ImageStyle { Image = LocationPinSvg, SymbolScale = 1.2, RelativeOffset = new RelativeOffset(0, 0.5) });
                if (!string.IsNullOrWhiteSpace(label))
                    pin.Styles.Add(new LabelStyle { Text = label, ForeColor = MapsuiColor.White, BackColor = new MapsuiBrush(MapsuiColor.FromArgb(150, 20, 20, 24)), Font = new Mapsui.Styles.Font { Size = 9 }, HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center, VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Top, Offset = new Offset(0, -42) });
                LocationPinLayer.Add(pin);
            }
            LocationPinLayer.DataHasChanged(); _getMap()?.RefreshGraphics();
        }

        /// <summary>
        /// Subscriptions are synced before the layer is rebuilt, so waypoints added by this change
        /// are already tracked when they are drawn.
        /// </summary>
        private void OnWaypointsCollectionChanged(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) { SyncWaypointSubscriptions(); UpdateWaypointsLayer(); }
}
