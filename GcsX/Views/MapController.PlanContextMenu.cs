/*
 * Rebuilds the plan-view right-click menu from scratch on each right-click, and runs the critical
 * vehicle actions behind confirmation prompts. UpdatePlanContextMenu clears _planContextMenu and
 * adds a coordinate header. It then adds either finish/undo/cancel items for an active drawing or
 * items to start one. Next come entries for a favorite or waypoint marker found by hit-testing the
 * cursor, then fixed waypoint, home, favorite and clear entries. Arm, disarm, takeoff, reboot and
 * clear all pass through ConfirmCriticalAsync, which says no when there is no view model or
 * confirm callback. ArmAndTakeOffAsync sends mode change, arm and takeoff in order, each only
 * after the previous one was accepted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Manipulations;
using Mapsui.UI.Avalonia;
using GcsX.Models;
using GcsX.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.Views;

/// <summary>
/// 지도 우클릭 컨텍스트 메뉴, 맵 내 오버레이/핸들 드래그, 다각형 그리기(Survey/Geofence/Rally) 등
/// 지도 인터랙션 전체.
/// </summary>
internal sealed partial class MapController
{
    /// <summary>
    /// Picks the launcher by OS: a shell-executed start on Windows, "open" on macOS, "xdg-open" on
    /// Linux. On any other OS nothing happens.
    /// </summary>
    static void OpenUrl(string url)
    {
        // Exceptions are swallowed, so the caller gets no signal that the URL did not open.
        try
        {
            if (OperatingSystem.IsWindows()) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            else if (OperatingSystem.IsMacOS()) System.Diagnostics.Process.Start("open", url);
            else if (OperatingSystem.IsLinux()) System.Diagnostics.Process.Start("xdg-open", url);
        }
        catch (Exception) { /* best-effort — URL 열기 실패는 무시 */ }
    }

    static async Task CopyTextAsync(Control anchor, string text)
    {
        try
        {
            // The clipboard comes from the anchor's top-level window. If the anchor is not in a
            // visual tree there is no top level, and nothing is copied.
            IClipboard? cb = TopLevel.GetTopLevel(anchor)?.Clipboard;
            if (cb is not null) await cb.SetTextAsync(text);
        }
        catch (Exception) { /* best-effort — 클립보드 접근 실패는 무시 */ }
    }

    // ── Right-Click Context Menu ──

    /// <summary>우클릭 메뉴 구성 — 커서 아래 항목(즐겨찾기/WP 마커)을 직접 hittest해 해당 항목 전용 메뉴를 추가.</summary>
    private void UpdatePlanContextMenu(MapControl map, Avalonia.Point screenPos)
    {
        // Without a menu instance there is nothing to fill, so the right-click shows no menu
        // content.
        if (_planContextMenu == null) return;
        ThemeContextMenu(_planContextMenu, map);
        // The menu is rebuilt on every right-click. Without this clear, items from earlier clicks
        // would pile up.
        _planContextMenu.Items.Clear();

        // ── Cursor Coordinates ──
        AddCoordinateHeader(_planContextMenu, map);

        // While a drawing is active, finish/undo/cancel replace the start entries, so a new
        // drawing cannot begin on top of an unfinished one.
        if (_surveyDrawMode)
        {
            // ── Drawing Active ──
            string purpLabel = _drawPurpose switch {
                DrawPurpose.FenceInclusion => $"🛑 지오펜스 업로드 ({_surveyVertices.Count}점)",
                DrawPurpose.Rally => $"🚩 랠리 포인트 업로드 ({_surveyVertices.Count}개)",
                _ => $"▦ Survey Grid 생성 ({_surveyVertices.Count}점)",
            };
            // Finish stays disabled until the vertex count reaches MinVerticesToFinish. The check
            // ignores _drawPurpose, so the threshold is the same for fences and rally points.
            _planContextMenu.Items.Add(new MenuItem
            {
                Header = purpLabel,
                Command = new RelayCommand(FinishDrawAsync),
                IsEnabled = _surveyVertices.Count >= MinVerticesToFinish,
                Foreground = Avalonia.Media.Brush.Parse("#00FFC2"),
                FontSize = 11,
                Height = 28,
            });
            // 명시적 Undo 메뉴
            _planContextMenu.Items.Add(new MenuItem
            {
                Header = "↩ 마지막 포인트 제거",
                Command = new RelayCommand(UndoSurveyVertex),
                IsEnabled = _surveyVertices.Count > 0,
                Foreground = MenuFg(map),
                FontSize = 11,
                Height = 28,
            });
            // Cancel has no IsEnabled condition, so the drawing can be abandoned even with zero
            // vertices.
            _planContextMenu.Items.Add(new MenuItem
            {
                Header = "✖ 그리기 취소",
                Command = new RelayCommand(CancelSurveyDraw),
                Foreground = Brushes.Tomato,
                FontSize = 11,
                Height = 28,
            });
            // The separator marks the end of the drawing section, before the cursor-specific
            // entries.
            _planContextMenu.Items.Add(new Separator { Background = Avalonia.Media.Brush.Parse("#2D2D35") });
        }
        else
        {
            // ── Region Draw (Survey / Geofence / Rally) ──
            _planContextMenu.Items.Add(new MenuItem
            {
                Header = "▦ Survey Grid 영역 그리기",
                Command = new RelayCommand(() => StartPolygonDraw(DrawPurpose.Survey)),
                Foreground = MenuFg(map),
                FontSize = 11,
                Height = 28,
            });
            _planContextMenu.Items.Add(new MenuItem
            {
                Header = "🛑 지오펜스 영역 그리기",
                Command = new RelayCommand(() => StartPolygonDraw(DrawPurpose.FenceInclusion)),
                Foreground = MenuFg(map),
                FontSize = 11,
                Height = 28,
            });
            _planContextMenu.Items.Add(new MenuItem
            {
                Header = "🚩 랠리 포인트 찍기",
                Command = new RelayCommand(() => StartPolygonDraw(DrawPurpose.Rally)),
                Foreground = MenuFg(map),
                FontSize = 11,
                Height = 28,
            });
            _planContextMenu.Items.Add(new Separator { Background = Avalonia.Media.Brush.Parse("#2D2D35") });
        }

        // ── Favorite Items at Cursor ──
        var clickedFav = HitTestFavorite(map, screenPos);
        // Favorite entries need ViewModel because removal calls it directly. The lambdas capture
        // clickedFav, so they act on the favorite found when the menu was built.
        if (clickedFav != null && ViewModel != null)
        {
            _planContextMenu.Items.Add(new MenuItem
            {
                Header = $"✏️ Rename Favorite",
                Command = new RelayCommand(() => RenameFavoriteAsync(clickedFav)),
                Foreground = MenuFg(map),
                FontSize = 11,
                Height = 28,
            });

            _planContextMenu.Items.Add(new MenuItem
            {
                Header = $"⭐ Remove Favorite: {clickedFav.Name}",
                Command = new RelayCommand(() => ViewModel.RemoveFavorite(clickedFav)),
                Foreground = Brushes.Tomato,
                FontSize = 11,
                Height = 28,
            });

            _planContextMenu.Items.Add(new Separator { Background = Avalonia.Media.Brush.Parse("#2D2D35") });
        }

        // This hit-test runs independently of the favorite one. When a favorite and a waypoint
        // marker overlap under the cursor, both groups appear.
        var clickedWp = HitTestWaypointMarker(map, screenPos);
        if (clickedWp != null)
        {
            // The header shows the marker's Sequence so the user can tell which waypoint will be
            // deleted.
            _planContextMenu.Items.Add(new MenuItem
            {
                Header = $"Delete WP {clickedWp.Sequence}",
                Command = new RelayCommand(() => DeleteWaypointAtContext(clickedWp)),
                Foreground = Brushes.Tomato,
                FontSize = 11,
                Height = 28,
            });

            _planContextMenu.Items.Add(new MenuItem
            {
                Header = $"Insert WP after {clickedWp.Sequence}",
                Command = new RelayCommand(() => InsertWaypointAfterContext(clickedWp)),
                Foreground = MenuFg(map),
                FontSize = 11,
                Height = 28,
            });

            _planContextMenu.Items.Add(new Separator { Background = Avalonia.Media.Brush.Parse("#2D2D35") });
        }

        // ── Add Waypoints ──
        _planContextMenu.Items.Add(new MenuItem
        {
            Header = "Add Waypoint Here",
            Command = new RelayCommand(() => AddWaypointAtContext("WAYPOINT")),
            Foreground = MenuFg(map),
            FontSize = 11,
            Height = 28,
        });
        _planContextMenu.Items.Add(new MenuItem
        {
            Header = "Add Spline WP Here",
            Command = new RelayCommand(() => AddWaypointAtContext("SPLINE_WAYPOINT")),
            Foreground = MenuFg(map),
            FontSize = 11,
            Height = 28,
        });

        // Loiter submenu
        var loiterMenu = new MenuItem
        {
            Header = "Loiter Here  ▶",
            Foreground = MenuFg(map),
            FontSize = 11,
        };
        // Every loiter variant calls AddWaypointAtContext with its own command name. They differ
        // only in that string.
        loiterMenu.Items.Add(new MenuItem
        {
            Header = "Loiter (Unlim)",
            Command = new RelayCommand(() => AddWaypointAtContext("LOITER_UNLIM")),
            Foreground = MenuFg(map),
            FontSize = 11,
        });
        loiterMenu.Items.Add(new MenuItem
        {
            Header = "Loiter (Turns)",
            Command = new RelayCommand(() => AddWaypointAtContext("LOITER_TURNS")),
            Foreground = MenuFg(map),
            FontSize = 11,
        });
        loiterMenu.Items.Add(new MenuItem
        {
            Header = "Loiter (Time)",
            Command = new RelayCommand(() => AddWaypointAtContext("LOITER_TIME")),
            Foreground = MenuFg(map),
            FontSize = 11,
        });
        loiterMenu.Items.Add(new MenuItem
        {
            Header = "Loiter (To Alt)",
            Command = new RelayCommand(() => AddWaypointAtContext("LOITER_TO_ALT")),
            Foreground = MenuFg(map),
            FontSize = 11,
        });
        // The submenu is attached after its children are added, and it sits between the spline
        // entry and DO_SET_ROI.
        _planContextMenu.Items.Add(loiterMenu);

        _planContextMenu.Items.Add(new MenuItem
        {
            Header = "Add DO_SET_ROI Here",
            Command = new RelayCommand(() => AddWaypointAtContext("DO_SET_ROI")),
            Foreground = MenuFg(map),
            FontSize = 11,
            Height = 28,
        });
        _planContextMenu.Items.Add(new MenuItem
        {
            Header = "Add TakeOff Here",
            Command = new RelayCommand(() => AddWaypointAtContext("TAKEOFF")),
            Foreground = MenuFg(map),
            FontSize = 11,
            Height = 28,
        });
        _planContextMenu.Items.Add(new MenuItem
        {
            Header = "Add Land Here",
            Command = new RelayCommand(() => AddWaypointAtContext("LAND")),
            Foreground = MenuFg(map),
            FontSize = 11,
            Height = 28,
        });
        _planContextMenu.Items.Add(new MenuItem
        {
            Header = "Add RTL Here",
            Command = new RelayCommand(() => AddWaypointAtContext("RETURN_TO_LAUNCH")),
            Foreground = MenuFg(map),
            FontSize = 11,
            Height = 28,
        });

        // Home and favorite entries are separated from the mission-command entries above.
        _planContextMenu.Items.Add(new Separator { Background = Avalonia.Media.Brush.Parse("#2D2D35") });
        // Passing null sender and args reuses the click handler as a command.
        _planContextMenu.Items.Add(new MenuItem
        {
            Header = "Set Home Here",
            Command = new RelayCommand(() => OnSetHomeHereContextClick(null, null)),
            Foreground = MenuFg(map),
            FontSize = 11,
            Height = 28,
        });

        // ★ Add to Favorites
        _planContextMenu.Items.Add(new MenuItem
        {
            Header = "⭐ Add Favorite",
            Command = new RelayCommand(() => ViewModel?.AddFavorite(_rightClickLat, _rightClickLon)),
            Foreground = Brushes.Gold,
            FontSize = 11,
            Height = 28,
        });

        // Clearing goes through ClearMissionAsync, so it still needs the confirmation prompt
        // before the list is emptied.
        _planContextMenu.Items.Add(new MenuItem
        {
            Header = "Clear Mission",
            Command = new RelayCommand(() => ClearMissionAsync()),
            Foreground = Brushes.Tomato,
            FontSize = 11,
            Height = 28,
        });
    }

    /// <summary>
    /// Projects the drone's lon/lat to spherical mercator, maps it to screen pixels, and reports a
    /// hit within 24 px. Example: marker at (100,100) and click at (110,115) give dx=10, dy=15,
    /// distance ≈ 18.0, which is a hit.
    /// </summary>
    private bool HitTestDrone(MapControl map, Avalonia.Point screenPos)
    {
        if (ViewModel == null || map.Map?.Navigator == null) return false;
        var viewport = map.Map.Navigator.Viewport;
        var droneLat = ViewModel.DroneLatitude;
        var droneLon = ViewModel.DroneLongitude;
        // A position of exactly 0,0 is treated as no position, so there is no hit there.
        if (droneLat == 0.0 && droneLon == 0.0) return false;

        var merc = Mapsui.Projections.SphericalMercator.FromLonLat(new MPoint(droneLon, droneLat));
        ScreenPosition sp = viewport.WorldToScreen(merc.X, merc.Y);
        var dx = sp.X - screenPos.X;
        var dy = sp.Y - screenPos.Y;
        return Math.Sqrt(dx * dx + dy * dy) < 24; // 마커 반경 + 여유
    }

    /// <summary>Arm/이륙 계열 치명 액션 전 확인 — ViewModel에 확인 창 호출자가 연결된 경우에만.
    /// 미연결/비활성이면 안전 기본값(취소).</summary>
    private async System.Threading.Tasks.Task<bool> ConfirmCriticalAsync(string title, string message, string confirmLabel)
    {
        // With no view model there is no way to ask, so the answer defaults to no.
        if (ViewModel is null) return false;
        var confirm = ViewModel.ShowConfirmAsync;
        // A missing confirm callback also cancels, and the status line explains why.
        if (confirm is null)
        {
            ViewModel.StatusText = $"{title} — 확인 창을 열 수 없어 취소되었습니다.";
            return false;
        }
        bool ok = await confirm(title, message, confirmLabel);
        // Only a decline writes the status. On acceptance the caller sets its own status.
        if (!ok) ViewModel.StatusText = $"{title} — 취소되었습니다.";
        return ok;
    }

    /// <summary>
    /// Sends a single TAKEOFF with the altitude as the seventh parameter, then announces it by
    /// speech. It does not switch mode or arm first. F0 rounds the displayed altitude, for example
    /// 25.6 shows as "26".
    /// </summary>
    private async System.Threading.Tasks.Task TakeOffAsync(float altitude, string title)
    {
        if (ViewModel is null) return;
        if (!await ConfirmCriticalAsync(title,
            $"기체를 {altitude:F0}m 고도로 이륙시킵니다.\n" +
            "시동이 걸린 상태에서 프로펠러가 회전하며 즉시 상승합니다.\n" +
            "기체 주변에 사람이 없는지 확인하세요.\n\n" +
            "계속할까요?", $"{altitude:F0}m 이륙"))
            return;
        // The altitude sits in the last of the seven float parameters. The other six are zero.
        ViewModel.SendMavlinkCommand((ushort)MAVLink.MAV_CMD.TAKEOFF, 0, 0, 0, 0, 0, 0, altitude);
        GcsX.Services.TtsService.Instance.SpeakAsync($"{altitude:F0}미터로 이륙합니다");
    }

    private async System.Threading.Tasks.Task ArmVehicleAsync()
    {
        if (ViewModel is null) return;
        // After confirmation, arming is handed to the view model's command, passing no parameter.
        if (!await ConfirmCriticalAsync("Arm Vehicle",
            "기체에 시동을 겁니다.\n" +
            "프로펠러가 즉시 회전하기 시작합니다.\n" +
            "기체 주변에 사람이 없는지 확인하세요.\n\n" +
            "계속할까요?", "시동"))
            return;
        ViewModel.ArmVehicleCommand.Execute(null);
    }

    private async System.Threading.Tasks.Task DisarmVehicleAsync()
    {
        if (ViewModel is null) return;
        // The prompt warns that disarming in flight stops the motors. A decline or missing
        // callback leaves the vehicle unchanged.
        if (!await ConfirmCriticalAsync("Disarm Vehicle",
            "기체의 시동을 끕니다.\n" +
            "비행 중이라면 모터가 즉시 정지하여 추락합니다.\n\n" +
            "계속할까요?", "시동 끄기"))
            return;
        ViewModel.DisarmVehicleCommand.Execute(null);
    }

    private async System.Threading.Tasks.Task RebootAutopilotAsync()
    {
        if (ViewModel is null) return;
        if (!await ConfirmCriticalAsync("Reboot Autopilot",
            "기체(오토파일럿)를 재부팅합니다.\n" +
            "비행 중이라면 즉시 추락합니다.\n\n" +
            "계속할까요?", "재부팅"))
            return;
        // Runs only after the reboot prompt is accepted.
        ViewModel.SendRebootToVehicle();
    }

    private async System.Threading.Tasks.Task ClearMissionAsync()
    {
        if (ViewModel is null) return;
        // The count is read before the prompt so the dialog can show how many waypoints will go.
        // The text says only the local list is cleared, not the mission stored on the vehicle.
        var wpCount = ViewModel.Waypoints.Count;
        if (!await ConfirmCriticalAsync("Clear Mission",
            $"그리드의 Waypoint {wpCount}개를 모두 삭제합니다.\n" +
            "(기체에 저장된 임무에는 영향을 주지 않습니다.)\n\n" +
            "삭제할까요?", "삭제"))
            return;
        ViewModel.ClearWaypointsCommand.Execute(null);
    }

    /// <summary>ARM + 이륙 시퀀스 — GUIDED 모드 전환, 시동, 이륙 명령을 순서대로 보내되 각 단계의 ACK 결과를 검사해
    /// 실패하거나 다른 명령에 밀려나면 중단.</summary>
    private async System.Threading.Tasks.Task ArmAndTakeOffAsync(float altitude)
    {
        if (ViewModel is null) return;
        // Connection is checked before prompting, so the user is never asked to confirm a sequence
        // that cannot be sent.
        if (!ViewModel.IsConnected)
        {
            ViewModel.StatusText = "Not connected — cannot arm and take off.";
            return;
        }
        if (!await ConfirmCriticalAsync("Arm + TakeOff",
            $"기체에 시동을 걸고 즉시 {altitude:F0}m 고도까지 이륙시킵니다.\n" +
            "GUIDED 모드 전환 → 시동(ARM) → 이륙이 연속으로 실행됩니다.\n" +
            "프로펠러가 회전합니다. 기체 주변에 사람이 없는지 확인하세요.\n\n" +
            "계속할까요?", $"시동 + {altitude:F0}m 이륙"))
            return;

        // A local reference keeps every step on the same view-model instance across the awaits
        // below.
        var vm = ViewModel;
        // The GUIDED mode number is looked up for the connected vehicle type. If it cannot be
        // resolved, the sequence stops before any command is sent.
        if (!vm.MavLinkService.TryResolveFlightMode("GUIDED", out uint guidedMode))
        {
            // 모드를 식별할 수 없다면 GUIDED가 아닌 값을 보내지 않고 중단
            vm.StatusText = "GUIDED 모드를 이 기체 종류에서 확인할 수 없습니다 — 중단합니다.";
            return;
        }

        vm.StatusText = "Arm + TakeOff: GUIDED 모드로 전환 중…";
        // For DO_SET_MODE, parameter one carries the CUSTOM_MODE_ENABLED flag and parameter two
        // the resolved custom mode number.
        var modeRes = await vm.SendCommandInOrderAsync((ushort)MAVLink.MAV_CMD.DO_SET_MODE,
            (float)MAVLink.MAV_MODE_FLAG.CUSTOM_MODE_ENABLED, guidedMode,
            0, 0, 0, 0, 0);
        // Stops on supersession or on any result other than ACCEPTED. Arming is never sent unless
        // the mode change was accepted.
        if (modeRes.Superseded || modeRes.Result != MAVLink.MAV_RESULT.ACCEPTED)
        {
            vm.StatusText = MainViewModel.DescribeCommandOutcome(modeRes, "Arm + TakeOff 중단 — GUIDED 전환");
            return;
        }

        vm.StatusText = "Arm + TakeOff: 시동 중…";
        // A first parameter of 1 requests arming. The same acceptance check follows, so takeoff is
        // never sent to an unarmed vehicle.
        var armRes = await vm.SendCommandInOrderAsync((ushort)MAVLink.MAV_CMD.COMPONENT_ARM_DISARM, 1, 0, 0, 0, 0, 0, 0);
        if (armRes.Superseded || armRes.Result != MAVLink.MAV_RESULT.ACCEPTED)
        {
            vm.StatusText = MainViewModel.DescribeCommandOutcome(armRes, "Arm + TakeOff 중단 — 시동(ARM)");
            return;
        }

        vm.StatusText = $"Arm + TakeOff: {altitude:F0}m 이륙 명령 전송 중…";
        // The takeoff result is only reported. No further step depends on it, so the status line
        // is the final outcome.
        var toRes = await vm.SendCommandInOrderAsync((ushort)MAVLink.MAV_CMD.TAKEOFF,
            0, 0, 0, 0, 0, 0, altitude);
        vm.StatusText = MainViewModel.DescribeCommandOutcome(toRes, $"TakeOff ({altitude:F0}m)");
    }
}
