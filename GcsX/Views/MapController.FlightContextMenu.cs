/*
 * Builds the map's right-click menu and runs the actions it offers. A favorite under the cursor
 * adds rename and remove items, and a hit on the drone marker adds vehicle controls: arm or
 * disarm, takeoff, land, RTL, mode changes and reboot. Location actions (fly to, takeoff, set
 * home, camera trigger, add favorite) come after these and read _rightClickLat/_rightClickLon when
 * they run. Waypoint edits follow one sequence: save an undo snapshot, start a bulk operation,
 * change the list, renumber, recalculate metrics, end the bulk operation in a finally block, then
 * set status text. The file also exposes provider and layer names, an FPS limit setter and a typed
 * control lookup.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GcsX.ViewModels;
using GcsX.Services;
using GcsX.Utils;
using GcsX.Models;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.Input;
using Mapsui;
using Mapsui.Projections;
using Mapsui.UI.Avalonia;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.Styles.Thematics;
using NetTopologySuite.Geometries;
using GeometryPoint = NetTopologySuite.Geometries.Point;
using MapsuiPoint = Mapsui.UI.Avalonia.MapControl;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Net.Http;
using SkiaSharp;
using DispatcherTimer = Avalonia.Threading.DispatcherTimer;
using GcsX.Views;
using System.Globalization;
using System.Linq;

namespace GcsX.Views
{
    internal sealed partial class MapController
    {
        #region MAP & CONTEXT MENU LOGIC
        /// <summary>
        /// Rebuilds the whole menu on every right click, in a fixed order: coordinate header,
        /// favorite items, drone items, then the location items that every rebuilt menu gets.
        /// </summary>
        private void UpdateMapContextMenu(MapControl map, Avalonia.Point screenPos)
        {
            // With no menu or no view model the method returns without touching the menu, so it
            // keeps its previous items.
            if (_mapContextMenu == null || ViewModel == null) return;
            ThemeContextMenu(_mapContextMenu, map);
            // Items are re-added on every call, so without this clear each right click would
            // append another full set.
            _mapContextMenu.Items.Clear();
            // SITL 검증 피드백 repro 29: 우클릭만 했을 때 헤더에 정확한 좌표를 보여준다.
            AddCoordinateHeader(_mapContextMenu, map);
            // A null result means no favorite lies under the cursor, and the favorite block is
            // skipped.
            FavoriteLocation clickedFavorite = HitTestFavorite(map, screenPos);
            if (clickedFavorite != null)
            {
                var editFavoriteItem = new MenuItem { Header = "✏️ Rename Favorite" };
                // The lambda captures the favorite found when the menu was built, so the command
                // acts on that favorite even if the map changes before the click.
                editFavoriteItem.Command = new RelayCommand(() => RenameFavoriteAsync(clickedFavorite));
                editFavoriteItem.Foreground = MenuFg(map);
                editFavoriteItem.FontSize = 11;
                editFavoriteItem.Height = 28;
                _mapContextMenu.Items.Add(editFavoriteItem);

                var removeFavoriteItem = new MenuItem { Header = $"⭐ Remove Favorite: {clickedFavorite.Name}" };
                removeFavoriteItem.Command = new RelayCommand(() => ViewModel.RemoveFavorite(clickedFavorite));
                removeFavoriteItem.Foreground = Brushes.Tomato;
                removeFavoriteItem.FontSize = 11;
                removeFavoriteItem.Height = 28;
                _mapContextMenu.Items.Add(removeFavoriteItem);

                _mapContextMenu.Items.Add(new Separator { Background = Avalonia.Media.Brush.Parse("#2D2D35") });
            }
            bool isDroneClicked = HitTestDrone(map, screenPos);
            if (isDroneClicked)
            {
                // This disabled item is only a label, and it shows the flight mode as it was when
                // the menu was built.
                var header = new MenuItem { Header = $"🛸 Drone Control ({ViewModel.FlightMode})", FontWeight = FontWeight.Bold, Foreground = Avalonia.Media.Brush.Parse("#00E5FF"), IsEnabled = false, Height = 28 };
                _mapContextMenu.Items.Add(header);
                _mapContextMenu.Items.Add(new Separator { Background = Avalonia.Media.Brush.Parse("#2D2D35") });
                // Only one of Arm or Disarm is offered, chosen from IsArmed when the menu is built
                // rather than when the item is clicked.
                if (ViewModel.IsArmed)
                {
                    var disarmItem = new MenuItem { Header = "Disarm Vehicle" };
                    disarmItem.Command = new RelayCommand(() => _ = DisarmVehicleAsync());
                    disarmItem.Foreground = Brushes.Tomato;
                    disarmItem.FontSize = 11;
                    disarmItem.Height = 28;
                    _mapContextMenu.Items.Add(disarmItem);
                }
                else
                {
                    var armItem = new MenuItem { Header = "Arm Vehicle" };
                    armItem.Command = new RelayCommand(() => _ = ArmVehicleAsync());
                    armItem.Foreground = Brushes.LightGreen;
                    armItem.FontSize = 11;
                    armItem.Height = 28;
                    _mapContextMenu.Items.Add(armItem);
                }
                var takeoffMenu = new MenuItem { Header = "TakeOff  ▶" };
                takeoffMenu.Foreground = MenuFg(map);
                takeoffMenu.FontSize = 11;
                // Both takeoff submenus share these heights; for example 10f gives the item
                // "TakeOff (10m)", which calls TakeOffAsync(10, "TakeOff (10m)").
                float[] takeoffAlts = new float[] { 5f, 10f, 50f, 100f, 150f };
                // A C# foreach variable is fresh on each pass, so each lambda keeps its own
                // altitude.
                foreach (float alt in takeoffAlts)
                {
                    var subItem = new MenuItem { Header = $"TakeOff ({alt}m)" };
                    subItem.Command = new RelayCommand(() => TakeOffAsync(alt, $"TakeOff ({alt}m)"));
                    subItem.Foreground = MenuFg(map);
                    subItem.FontSize = 11;
                    takeoffMenu.Items.Add(subItem);
                }
                _mapContextMenu.Items.Add(takeoffMenu);
                var armTakeoffMenu = new MenuItem { Header = "Arm + TakeOff  ▶" };
                armTakeoffMenu.Foreground = Brushes.LightSeaGreen;
                armTakeoffMenu.FontSize = 11;
                foreach (float alt in takeoffAlts)
                {
                    var subItem = new MenuItem { Header = $"Arm + TakeOff ({alt}m)" };
                    subItem.Command = new RelayCommand(() => ArmAndTakeOffAsync(alt));
                    subItem.Foreground = MenuFg(map);
                    subItem.FontSize = 11;
                    armTakeoffMenu.Items.Add(subItem);
                }
                _mapContextMenu.Items.Add(armTakeoffMenu);
                var landItem = new MenuItem { Header = "Land" };
                landItem.Command = new RelayCommand(() => ViewModel.SetFlightMode("LAND"));
                landItem.Foreground = Brushes.Orange;
                landItem.FontSize = 11;
                landItem.Height = 28;
                _mapContextMenu.Items.Add(landItem);
                var rtlItem = new MenuItem { Header = "RTL" };
                rtlItem.Command = new RelayCommand(() => ViewModel.SetFlightMode("RTL"));
                rtlItem.Foreground = Brushes.Gold;
                rtlItem.FontSize = 11;
                rtlItem.Height = 28;
                _mapContextMenu.Items.Add(rtlItem);
                var modeMenu = new MenuItem { Header = "Change Mode  ▶" };
                modeMenu.Foreground = MenuFg(map);
                modeMenu.FontSize = 11;
                // The three base modes come first, then each mode from AvailableFlightModes not
                // already present, compared case-insensitively and kept in its own casing; for
                // example ["Loiter", "AUTO"] gives STABILIZE, LOITER, GUIDED, AUTO.
                var standardModes = new List<string> { "STABILIZE", "LOITER", "GUIDED" };
                if (ViewModel.AvailableFlightModes != null)
                {
                    foreach (var m in ViewModel.AvailableFlightModes)
                    {
                        var upperMode = m.ToUpper();
                        // The check runs against the growing list, so a mode repeated in
                        // AvailableFlightModes with different casing is added only once.
                        if (!standardModes.Any(sm => sm.Equals(upperMode, StringComparison.OrdinalIgnoreCase)))
                            standardModes.Add(m);
                    }
                }
                foreach (string mode in standardModes)
                {
                    string modeName = mode;
                    var subItem = new MenuItem { Header = modeName };
                    subItem.Command = new RelayCommand(() => ViewModel.SetFlightMode(modeName));
                    subItem.Foreground = MenuFg(map);
                    subItem.FontSize = 11;
                    modeMenu.Items.Add(subItem);
                }
                _mapContextMenu.Items.Add(modeMenu);
                // Besides Reboot, this submenu switches straight to LOITER, AUTO or GUIDED,
                // separate from the Change Mode list.
                var moreMenu = new MenuItem { Header = "More Commands  ▶" };
                moreMenu.Foreground = MenuFg(map);
                moreMenu.FontSize = 11;
                var loiterItem = new MenuItem { Header = "Loiter" };
                loiterItem.Command = new RelayCommand(() => ViewModel.SetFlightMode("LOITER"));
                loiterItem.Foreground = MenuFg(map);
                loiterItem.FontSize = 11;
                moreMenu.Items.Add(loiterItem);
                var autoItem = new MenuItem { Header = "Auto" };
                autoItem.Command = new RelayCommand(() => ViewModel.SetFlightMode("AUTO"));
                autoItem.Foreground = MenuFg(map);
                autoItem.FontSize = 11;
                moreMenu.Items.Add(autoItem);
                var guidedItem = new MenuItem { Header = "Guided" };
                guidedItem.Command = new RelayCommand(() => ViewModel.SetFlightMode("GUIDED"));
                guidedItem.Foreground = MenuFg(map);
                guidedItem.FontSize = 11;
                moreMenu.Items.Add(guidedItem);
                moreMenu.Items.Add(new Separator { Background = Avalonia.Media.Brush.Parse("#2D2D35") });
                var rebootItem = new MenuItem { Header = "Reboot Autopilot" };
                rebootItem.Command = new RelayCommand(() => _ = RebootAutopilotAsync());
                rebootItem.Foreground = Brushes.Tomato;
                rebootItem.FontSize = 11;
                moreMenu.Items.Add(rebootItem);
                _mapContextMenu.Items.Add(moreMenu);
                _mapContextMenu.Items.Add(new Separator { Background = Avalonia.Media.Brush.Parse("#2D2D35") });
            }
            var flyHereItem = new MenuItem { Header = "Fly To Here" };
            // The handlers are called with null sender and args, and none of them reads either.
            flyHereItem.Command = new RelayCommand(() => OnFlyToHereContextClick(null, null));
            flyHereItem.Foreground = MenuFg(map);
            flyHereItem.FontSize = 11;
            flyHereItem.Height = 28;
            _mapContextMenu.Items.Add(flyHereItem);
            var takeoffHereItem = new MenuItem { Header = "TakeOff Here" };
            takeoffHereItem.Command = new RelayCommand(() => OnTakeOffContextClick(null, null));
            takeoffHereItem.Foreground = MenuFg(map);
            takeoffHereItem.FontSize = 11;
            takeoffHereItem.Height = 28;
            _mapContextMenu.Items.Add(takeoffHereItem);

            var setHomeHereItem = new MenuItem { Header = "Set Home Here" };
            setHomeHereItem.Command = new RelayCommand(() => OnSetHomeHereContextClick(null, null));
            setHomeHereItem.Foreground = MenuFg(map);
            setHomeHereItem.FontSize = 11;
            setHomeHereItem.Height = 28;
            _mapContextMenu.Items.Add(setHomeHereItem);

            var triggerCameraItem = new MenuItem { Header = "Trigger Camera NOW" };
            triggerCameraItem.Command = new RelayCommand(() => OnTriggerCameraNowContextClick(null, null));
            triggerCameraItem.Foreground = MenuFg(map);
            triggerCameraItem.FontSize = 11;
            triggerCameraItem.Height = 28;
            _mapContextMenu.Items.Add(triggerCameraItem);

            var addFavoriteItem = new MenuItem { Header = "⭐ Add Favorite" };
            // The coordinates are read when the item is clicked, not when the menu was built.
            addFavoriteItem.Command = new RelayCommand(() =>
            {
                ViewModel.AddFavorite(_rightClickLat, _rightClickLon);
            });
            addFavoriteItem.Foreground = Brushes.Gold;
            addFavoriteItem.FontSize = 11;
            addFavoriteItem.Height = 28;
            _mapContextMenu.Items.Add(addFavoriteItem);
        }

        /// <summary>
        /// The undo snapshot is taken before the removal so undo can restore the point. If Plan is
        /// null, both the snapshot and the bulk bracket are skipped but the list still changes.
        /// </summary>
        private void DeleteWaypointAtContext(WaypointItem wp)
        {
            if (ViewModel == null) return;
            ViewModel.Plan?.SaveUndoStateImmediate();
            ViewModel.Plan?.StartBulkOperation();
            try
            {
                // If wp is not in the list, Remove returns false, but the method still renumbers
                // and reports the deletion.
                ViewModel.Waypoints.Remove(wp);
                ViewModel.RenumberWaypoints();
                ViewModel.RecalculateWaypointMetrics();
            }
            finally { ViewModel.Plan?.EndBulkOperation(); }
            ViewModel.PlanStatusText = $"웨이포인트 {wp.Sequence} 삭제됨";
        }

        /// <summary>
        /// The new waypoint takes the clicked waypoint's altitude and frame and sits at the
        /// right-click position.
        /// </summary>
        private void InsertWaypointAfterContext(WaypointItem clickedWp)
        {
            if (ViewModel == null) return;
            var newWp = new WaypointItem
            {
                Sequence = clickedWp.Sequence + 1,
                Command = "WAYPOINT",
                Altitude = clickedWp.Altitude,
                Frame = clickedWp.Frame,
                Latitude = _rightClickLat,
                Longitude = _rightClickLon
            };
            ViewModel.Plan?.SaveUndoStateImmediate();
            ViewModel.Plan?.StartBulkOperation();
            try
            {
                int index = ViewModel.Waypoints.IndexOf(clickedWp);
                // For example, clicking the waypoint at index 2 inserts the new one at index 3. If
                // the clicked waypoint is no longer in the list, the new one goes at the end.
                if (index >= 0) ViewModel.Waypoints.Insert(index + 1, newWp);
                else ViewModel.Waypoints.Add(newWp);
                ViewModel.RenumberWaypoints();
                ViewModel.RecalculateWaypointMetrics();
            }
            finally { ViewModel.Plan?.EndBulkOperation(); }
            // newWp.Sequence is read after renumbering, so the status shows its final number.
            ViewModel.PlanStatusText = $"웨이포인트 {newWp.Sequence} 삽입됨: {_rightClickLat:F6}, {_rightClickLon:F6}";
        }

        /// <summary>
        /// CT-REGPATH: TAKEOFF는 위치가 없는 항목(고도만)이다. 예전에는 지도 우클릭 위치를 박아
        /// 이륙 전에 맵에 옮겨도 결과가 안 바뀌었고, 맨 뒤로 가는 라벨과도 어긋났다.
        /// lat/lon 0으로 마커를 만들지 않도록 MissionInsertion.PlaceTakeoffFirst로 맨 앞에
        /// 위치 없이 삽입한다.
        /// </summary>
        private void AddTakeoffFirst()
        {
            if (ViewModel == null) return;
            ViewModel.Plan?.SaveUndoStateImmediate();
            ViewModel.Plan?.StartBulkOperation();
            try
            {
                GcsX.Utils.MissionInsertion.PlaceTakeoffFirst(ViewModel.Waypoints, 50.0);
                ViewModel.RenumberWaypoints();
                ViewModel.RecalculateWaypointMetrics();
            }
            finally { ViewModel.Plan?.EndBulkOperation(); }
            ViewModel.PlanStatusText = "TAKEOFF를 미션 맨 앞에 배치했습니다 (제자리 이륙 — 지도 위치 없음)";
        }

        /// <summary>
        /// TAKEOFF, matched case-insensitively, goes to the front without a position. Any other
        /// command is appended at the right-click position at 50 m.
        /// </summary>
        private void AddWaypointAtContext(string command)
        {
            if (ViewModel == null) return;
            if (string.Equals(command, "TAKEOFF", StringComparison.OrdinalIgnoreCase))
            {
                AddTakeoffFirst();
                return;
            }
            var newWp = new WaypointItem
            {
                Sequence = ViewModel.Waypoints.Count + 1,
                Command = command,
                Altitude = 50.0,
                Latitude = _rightClickLat,
                Longitude = _rightClickLon
            };
            ViewModel.Plan?.SaveUndoStateImmediate();
            ViewModel.Plan?.StartBulkOperation();
            try
            {
                ViewModel.Waypoints.Add(newWp);
                ViewModel.RenumberWaypoints();
                ViewModel.RecalculateWaypointMetrics();
            }
            finally { ViewModel.Plan?.EndBulkOperation(); }
            ViewModel.PlanStatusText = $"새로운 {command} 추가됨: {_rightClickLat:F6}, {_rightClickLon:F6}";
        }

        // ----- 컨텍스트 메뉴 -----

        public void OnFlyToHereContextClick(object sender, RoutedEventArgs e)
        {
            // The task is discarded, so nothing here waits for FlyToHereAsync or sees its
            // exceptions.
            _ = FlyToHereAsync();
        }

        /// <summary>
        /// Asks for the target altitude first (defaulting to the current Flight Altitude),
        /// then commands the move and refreshes the target pin.
        /// </summary>
        private async Task FlyToHereAsync()
        {
            if (ViewModel != null)
            {
                // The coordinates are copied before the dialog await, so a later right click
                // during the dialog cannot move this target.
                double lat = _rightClickLat;
                double lon = _rightClickLon;

                // CT-FINAL: 비행 제한 구역 진입 방지 + TTS 경고(FR-014)
                var violation = AirspaceService.Instance.CheckViolation(lat, lon);
                // A restricted-zone hit only warns, by speech with the zone Id and in the status
                // with its Name; the move still goes ahead if the altitude is valid.
                if (violation != null)
                {
                    TtsService.Instance.SpeakAsync("경고, 목표 지점이 " + violation.Id + " 비행 제한 구역 안에 있습니다", false);
                    ViewModel.PlanStatusText = $"⚠️ 경고: 목표 지점이 {violation.Name} 내에 위치합니다!";
                }

                var dialog = ViewModel.ShowTextInputDialogAsync;
                // Without a dialog delegate there is no way to ask for an altitude, so nothing is
                // sent.
                if (dialog == null)
                {
                    ViewModel.StatusText = "고도 입력 창을 열 수 없어 Fly To Here를 취소했습니다.";
                    return;
                }

                // The current altitude, rounded, is the default once it is above 3 m, for example
                // 42.6 gives 43. Otherwise 10 m is used, for example at 2.0.
                float defaultAlt = ViewModel.Altitude > 3 ? (float)Math.Round(ViewModel.Altitude) : 10f;
                string input = await dialog(
                    "Fly To Here",
                    $"목표 고도(홈 기준, m)를 입력하세요.\n비워 두면 {defaultAlt:F0}m가 사용됩니다.");
                // A null result means the dialog was cancelled. An empty string means the default
                // should be used.
                if (input == null)
                {
                    ViewModel.StatusText = "Fly To Here가 취소되었습니다.";
                    return;
                }

                input = input.Trim();
                float targetAlt = defaultAlt;
                // With empty input the && skips TryParse, so targetAlt keeps the default.
                // Invariant culture means "12.5" parses and "12,5" fails and cancels.
                if (input.Length > 0 && !float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out targetAlt))
                {
                    ViewModel.StatusText = $"고도 입력이 올바르지 않습니다: '{input}' — Fly To Here를 취소했습니다.";
                    return;
                }
                // Zero or negative heights, such as "-5", cancel the move before any command is
                // sent.
                if (targetAlt <= 0f)
                {
                    ViewModel.StatusText = "고도는 0m보다 커야 합니다 — Fly To Here를 취소했습니다.";
                    return;
                }

                // The mode is switched to GUIDED before the reposition command is sent.
                ViewModel.SetFlightMode("GUIDED");
                ViewModel.SendReposition(lat, lon, targetAlt);

                // The "moving" announcement is spoken only when no restricted-zone warning was
                // spoken.
                if (violation == null)
                {
                    TtsService.Instance.SpeakAsync("목표 지점으로 이동합니다", false);
                }

                if (TargetLayer != null)
                {
                    // Clearing first keeps only one target pin on the layer.
                    TargetLayer.Clear();
                    // FromLonLat takes longitude first, unlike the lat/lon order used elsewhere
                    // here.
                    var mercator = SphericalMercator.FromLonLat(lon, lat);
                    var f = new PointFeature(mercator);
                    var color = MapColor.Parse("#00FFC2");
                    // The four stacked styles draw, in order, a black outer ring, a colored ring
                    // over it, a black center dot and a smaller colored dot inside it.
                    f.Styles.Add(new SymbolStyle { SymbolScale = 0.75, SymbolType = SymbolType.Ellipse, Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.Transparent), Outline = new Mapsui.Styles.Pen(Mapsui.Styles.Color.Black, 4) });
                    f.Styles.Add(new SymbolStyle { SymbolScale = 0.75, SymbolType = SymbolType.Ellipse, Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.Transparent), Outline = new Mapsui.Styles.Pen(color, 2.4) });
                    f.Styles.Add(new SymbolStyle { SymbolScale = 0.24, SymbolType = SymbolType.Ellipse, Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.Black) });
                    f.Styles.Add(new SymbolStyle { SymbolScale = 0.18, SymbolType = SymbolType.Ellipse, Fill = new Mapsui.Styles.Brush(color) });
                    TargetLayer.Add(f);
                    TargetLayer.DataHasChanged();
                    // _getMap may return null, and then the redraw is skipped while the layer data
                    // stays updated.
                    _getMap()?.RefreshGraphics();
                }
            }
        }

        public void OnTakeOffContextClick(object sender, RoutedEventArgs e)
        {
            // This takeoff uses a fixed 10 m and does not use the right-click position.
            _ = TakeOffAsync(10, "TakeOff Here");
        }

        public void OnSetHomeHereContextClick(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            // This needs a connection, unlike the camera trigger below, which sends without
            // checking.
            if (!ViewModel.IsConnected)
            {
                ViewModel.StatusText = "Not connected — cannot set home.";
                return;
            }
            // In MAVLink, param1 of 0 tells DO_SET_HOME to use the given latitude and longitude
            // instead of the vehicle's current position.
            ViewModel.SendMavlinkCommand(
                MavCmd.MAV_CMD_DO_SET_HOME,
                0f, 0f, 0f, 0f,
                (float)_rightClickLat,
                (float)_rightClickLon,
                0f);
            // The confirmation is spoken right after sending, without waiting for any reply from
            // the vehicle.
            TtsService.Instance.SpeakAsync("홈 위치가 설정되었습니다", false);
        }

        public void OnTriggerCameraNowContextClick(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // In DO_DIGICAM_CONTROL, param5 set to 1 asks for a single shot. The right-click
                // position is not used.
                ViewModel.SendMavlinkCommand(MavCmd.MAV_CMD_DO_DIGICAM_CONTROL, 0, 0, 0, 0, 1, 0, 0);
            }
        }
        #endregion

        public string CurrentProviderName => _currentProvider.ToString();
        public string CurrentLayerName => _currentLayerType.ToString();

        /// <summary>
        /// The value is stored without any range check.
        /// </summary>
        public int MapFpsLimit
        {
            get => _mapFpsLimit;
            set
            {
                _mapFpsLimit = value;
                // A running timer is restarted through StartFrameTimer so the new limit applies at
                // once, and a stopped timer stays stopped.
                if (_frameTimer?.IsEnabled == true) StartFrameTimer();
                UpdateFpsMenuCheckedState();
            }
        }

        /// <summary>
        /// The as cast returns null both when the name is not found and when the control is of
        /// another type.
        /// </summary>
        private T FindControl<T>(string name) where T : Control => _findControl(name) as T;
    }
}
