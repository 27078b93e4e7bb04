/*
 * Maintains the mission plan editor and edits the waypoint collection owned by the main view model
 * in place. It keeps a snapshot-based undo/redo history, computes distance, time and altitude
 * summaries, converts editor command and frame names to and from MAVLink numbers, and moves
 * missions to and from the vehicle, QGC WPL text files and logs. Each editing command takes an
 * immediate undo snapshot, sets _suspendTracking, changes the collection, renumbers, recomputes
 * metrics, and clears the flag in a finally block. Item edits made while tracking is on reach
 * OnWaypointItemPropertyChanging and are merged into one debounced snapshot per one-second burst.
 * The home position is recorded with its source and connection session, and uploads and downloads
 * share one busy flag and one cancellable token source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;

namespace GcsX.ViewModels
{
    public partial class PlanViewModel : ViewModelBase
    {
        /// <summary>
        /// 지도에서 드래그 시작 시 호출 — 드래그 전 상태를 launch undo 스냅샷으로 저장
        /// </summary>
        public void StartDragUndoState()
        {
            // The snapshot is taken before tracking is suspended, so the undo entry holds the
            // positions from before the drag. While the drag runs, each position update adds no
            // debounced entry, which makes the whole drag a single undo step.
            SaveUndoStateImmediate();
            _suspendTracking = true;
        }

        /// <summary>
        /// 지도에서 드래그 완료 시 호출 — PropertyChanging / CollectionChanged 추적 재개
        /// </summary>
        public void EndDragUndoState()
        {
            // Only clears the flag, with no snapshot at drag end. The dragged state is captured as
            // the current state by the next immediate snapshot, or pushed onto the redo stack by
            // Undo.
            _suspendTracking = false;
        }

        /// <summary>
        /// 일괄 조작(일괄 고도/프레임 변경, 임무 반전 등) 시작 — undo 스냅샷은 호출부에서
        /// 직접 저장한다. 컬렉션 재구성과 N개 항목 변경이 운영 이력을 push하지 않도록
        /// 추적을 멈춘다.
        /// </summary>
        public void StartBulkOperation()
        {
            // Sets the same flag that OnWaypointItemPropertyChanging checks. Item setters that run
            // during the bulk edit then return early instead of each starting a debounced
            // snapshot.
            _suspendTracking = true;
        }

        /// <summary>
        /// 일괄 조작 종료 — 추적 재개
        /// </summary>
        public void EndBulkOperation()
        {
            // Must be paired with StartBulkOperation in a finally block, as ReverseMission and the
            // batch commands do. If it is skipped, every later item edit goes unrecorded.
            _suspendTracking = false;
        }
        /// <summary>
        /// Pushes a snapshot, then trims the history to the newest MaxUndoDepth entries.
        /// </summary>
        private void PushToUndoStack(List<WaypointItem> state)
        {
            _undoStack.Push(state);
            if (_undoStack.Count > MaxUndoDepth)
            {
                // Stack.ToList lists entries newest first. With 51 entries, list[0] is the newest
                // and list[50] the oldest. The loop pushes list[49] down to list[0], so the newest
                // ends on top again and only list[50] is dropped.
                var list = _undoStack.ToList();
                _undoStack.Clear();
                for (int i = Math.Min(list.Count - 1, MaxUndoDepth - 1); i >= 0; i--)
                    _undoStack.Push(list[i]);
            }
        }

        /// <summary>
        /// Owns Waypoints, the home and drone positions, vehicle parameters, the MAVLink service,
        /// the status text, and the dialog and picker callbacks used throughout this class.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// Each entry is a full cloned copy of the waypoint list, with the newest on top. The
        /// recording paths skip a state equal to the current top, so identical states are not
        /// stacked twice in a row.
        /// </summary>
        private readonly Stack<List<WaypointItem>> _undoStack = new Stack<List<WaypointItem>>();
        /// <summary>
        /// Filled by Undo and cleared whenever a new edit is recorded.
        /// </summary>
        private readonly Stack<List<WaypointItem>> _redoStack = new Stack<List<WaypointItem>>();
        /// <summary>
        /// Set during Undo and Redo so that item changes and snapshot calls made by the restore
        /// itself record nothing.
        /// </summary>
        private bool _isUndoingOrRedoing;
        /// <summary>
        /// Holds the state from before the first change of a debounced edit burst. It moves onto
        /// the undo stack when the timer fires, or earlier through CommitPendingUndoState,
        /// SaveUndoStateImmediate or Undo.
        /// </summary>
        private List<WaypointItem>? _pendingUndoState;
        /// <summary>
        /// One-shot 1000 ms timer, replaced on each debounced change.
        /// </summary>
        private Timer? _debounceTimer;
        /// <summary>
        /// When true, item property changes are ignored for undo. It is set around edits that have
        /// already taken an immediate snapshot.
        /// </summary>
        private bool _suspendTracking;

        /// <summary>
        /// Summary values that RecalculateWaypointMetrics publishes after every structural edit.
        /// </summary>
        [ObservableProperty] private double _totalDistanceMeters;
        [ObservableProperty] private string _totalDistanceText = "0 m";
        [ObservableProperty] private string _estFlightTimeText = "00:00";
        [ObservableProperty] private double _maxAltitudeMeters;
        [ObservableProperty] private double _elevationGainMeters;
        [ObservableProperty] private int _totalWaypointsCount;

        /// <summary>
        /// Upper bound on the history kept by PushToUndoStack.
        /// </summary>
        private const int MaxUndoDepth = 50;
        /// <summary>
        /// Connection session in which the vehicle-reported home was recorded. It stays -1 until
        /// MarkHomeFromVehicle runs.
        /// </summary>
        private int _homeSessionId = -1;
        /// <summary>
        /// Linked token source of the running upload or download, stored so
        /// OnMainViewModelPropertyChanged can cancel it. It is reset to null when the transfer
        /// returns.
        /// </summary>
        private CancellationTokenSource? _missionCts;
        /// <summary>
        /// Busy flag shared by upload and download. It is also the CanExecute condition of both
        /// commands.
        /// </summary>
        private bool _missionTransferActive;
        /// <summary>
        /// HOME_POSITION 출처 분류
        /// </summary>
        private enum HomeSource { None, File, Vehicle }
        /// <summary>
        /// Source of the current HomeLatitude/HomeLongitude, read by IsTrackedHomeStale.
        /// </summary>
        private HomeSource _homeSource = HomeSource.None;
        /// <summary>
        /// Starts at 0 and is incremented on each transition to connected, so a value stamped in an
        /// earlier connection no longer matches it.
        /// </summary>
        private int _connectionSessionId;
        /// <summary>
        /// True only while this class writes a home taken from a file or log. It tells the
        /// property-changed handler to mark that home as File rather than Vehicle.
        /// </summary>
        private bool _settingHomeFromFile;

        /// <summary>
        /// Command names offered in the editor. Short names omit the NAV_ prefix, matching
        /// MavCmdToName, and ListedCommandName appends names that loaded missions use but this list
        /// lacks.
        /// </summary>
        public ObservableCollection<string> WaypointCommands { get; } = new ObservableCollection<string>
        {
            "WAYPOINT", "TAKEOFF", "RETURN_TO_LAUNCH", "ARC_WAYPOINT", "ATTITUDE_TIME",
            "DELAY", "GUIDED_ENABLE", "LAND", "LOITER_TIME", "LOITER_TURNS", "LOITER_UNLIM",
            "PAYLOAD_PLACE", "SCRIPT_TIME", "DO_SEND_SCRIPT_MESSAGE", "SPLINE_WAYPOINT",
            "IMAGE_START_CAPTURE", "IMAGE_STOP_CAPTURE", "SET_CAMERA_ZOOM", "SET_CAMERA_FOCUS",
            "SET_CAMERA_SOURCE", "VIDEO_START_CAPTURE", "VIDEO_STOP_CAPTURE", "DO_AUX_FUNCTION",
            "DO_CHANGE_SPEED", "DO_DIGICAM_CONFIGURE", "DO_DIGICAM_CONTROL", "DO_ENGINE_CONTROL",
            "DO_GIMBAL_MANAGER_PITCHYAW", "DO_GRIPPER", "DO_GUIDED_LIMITS", "DO_JUMP", "JUMP_TAG",
            "DO_JUMP_TAG", "DO_LAND_START", "DO_RETURN_PATH_START", "DO_MOUNT_CONTROL",
            "DO_PARACHUTE", "DO_REPEAT_RELAY", "DO_REPEAT_SERVO", "DO_SET_CAM_TRIGG_DIST",
            "DO_SET_HOME", "DO_SET_RELAY", "DO_SET_RESUME_REPEAT_DIST", "DO_SET_ROI",
            "DO_SET_ROI_LOCATION", "DO_SET_ROI_NONE", "DO_SET_SERVO", "DO_SPRAYER", "DO_WINCH",
            "CONDITION_DELAY", "CONDITION_DISTANCE", "CONDITION_YAW", "LOITER_TO_ALT",
            "VTOL_TAKEOFF", "VTOL_LAND", "DO_VTOL_TRANSITION", "ALTITUDE_WAIT",
            "CONTINUE_AND_CHANGE_ALT", "DO_INVERTED_FLIGHT", "DO_FENCE_ENABLE",
            "DO_AUTOTUNE_ENABLE", "SET_YAW_SPEED", "DO_SET_REVERSE"
        };

        /// <summary>
        /// The three frame names that FrameToMavFrame maps explicitly.
        /// </summary>
        public List<string> WaypointFrames { get; } = new List<string>
        {
            "Relative", "Absolute", "Terrain"
        };

        /// <summary>
        /// Frame of the altitude reported in MaxAltitudeMeters, as chosen by ComputeMissionMetrics.
        /// </summary>
        [ObservableProperty] private string _maxAltitudeFrame = "Relative";
        /// <summary>
        /// True when more than one frame appears among altitude-bearing items before the mission
        /// end. MaxAltitudeMeters then covers MaxAltitudeFrame only.
        /// </summary>
        [ObservableProperty] private bool _hasMixedAltitudeFrames;

        // 전송이 불확정 상태로 끝난 뒤 기체 임무를 다시 읽을지 여부
        private bool _reloadAfterTransfer;

        public PlanViewModel(MainViewModel mainViewModel)
        {
            // The collection itself lives in MainViewModel, so the subscriptions below attach to
            // its shared instance.
            _mainViewModel = mainViewModel;

            // Subscribe to MainViewModel property changes to recalculate metrics when home changes
            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;

            // Keeps per-item PropertyChanging subscriptions in step with later adds and removals.
            Waypoints.CollectionChanged += OnWaypointsCollectionChanged;

            // Items already in the shared collection at construction are subscribed here, because
            // the collection handler only sees changes made later.
            foreach (var wp in Waypoints)
            {
                wp.PropertyChanging += OnWaypointItemPropertyChanging;
            }
        }

        /// <summary>
        /// Read-only view of the busy flag for the UI.
        /// </summary>
        public bool IsMissionTransferBusy => _missionTransferActive;

        private bool CanStartMissionTransfer() => !_missionTransferActive;

        /// <summary>
        /// Both commands' CanExecute depends on the flag, so both are re-queried whenever it
        /// changes.
        /// </summary>
        private void SetMissionTransferActive(bool active)
        {
            _missionTransferActive = active;
            UploadMissionCommand.NotifyCanExecuteChanged();
            DownloadMissionCommand.NotifyCanExecuteChanged();
        }

        private void OnMainViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.IsConnected))
            {
                // Any change of connection state, connect or disconnect, cancels an in-flight
                // transfer. A source that has already been disposed is ignored.
                try { _missionCts?.Cancel(); } catch (ObjectDisposedException) { }
                // 연결 세션 식별자 갱신
                if (_mainViewModel.IsConnected)
                    _connectionSessionId++;
            }
            else if (e.PropertyName == nameof(MainViewModel.HomeLatitude) || 
                     e.PropertyName == nameof(MainViewModel.HomeLongitude))
            {
                // Runs for each home coordinate that reports a change. Both runs mark the same
                // source, and metrics are recomputed because home is the origin of the first leg.
                if (_settingHomeFromFile)
                    MarkHomeFromFile();
                else
                    MarkHomeFromVehicle();
                RecalculateWaypointMetrics();
            }
        }

        /// <summary>
        /// HOME_POSITION을 FC 수신으로 기록 — 현재 연결 세션에 소속
        /// </summary>
        private void MarkHomeFromVehicle()
        {
            // Stamping the current session lets IsTrackedHomeStale reject this home after the next
            // reconnect.
            _homeSource = HomeSource.Vehicle;
            _homeSessionId = _connectionSessionId;
        }

        /// <summary>
        /// HOME_POSITION을 파일/로그로 기록 — 연결 세션과 무관 (연결 끊김 후에도 유지)
        /// </summary>
        private void MarkHomeFromFile()
        {
            // Leaves _homeSessionId alone. IsTrackedHomeStale only considers Vehicle homes, so a
            // file home stays usable across connections.
            _homeSource = HomeSource.File;
        }

        /// <summary>
        /// Waypoints 컬렉션 변경 시 undo 구독 자동 갱신
        /// </summary>
        private void OnWaypointsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // NewItems and OldItems are handled separately, so a Replace event both subscribes the
            // incoming item and unsubscribes the outgoing one.
            if (e.NewItems != null)
            {
                foreach (WaypointItem wp in e.NewItems)
                    wp.PropertyChanging += OnWaypointItemPropertyChanging;
            }
            if (e.OldItems != null)
            {
                foreach (WaypointItem wp in e.OldItems)
                    wp.PropertyChanging -= OnWaypointItemPropertyChanging;
            }
        }

        /// <summary>
        /// WaypointItem 프로퍼티 변경 전 호출 — undo 상태 저장 (기존 값 스냅샷)
        /// 좌표·고도·명령·프레임 등 실제 변경 시에만 저장, 거리·방위각 등 파생 프로퍼티 제외
        /// </summary>
        private void OnWaypointItemPropertyChanging(object? sender, System.ComponentModel.PropertyChangingEventArgs e)
        {
            // Changes made during an undo/redo restore or a suspended edit are skipped, because
            // those paths manage their own snapshots.
            if (_isUndoingOrRedoing || _suspendTracking) return;

            // 파생 프로퍼티(거리·방위각·구배·각도) / 선택 상태는 undo 대상 아님
            if (e.PropertyName == nameof(WaypointItem.Sequence) ||
                e.PropertyName == nameof(WaypointItem.Distance) ||
                e.PropertyName == nameof(WaypointItem.Azimuth) ||
                e.PropertyName == nameof(WaypointItem.Gradient) ||
                e.PropertyName == nameof(WaypointItem.Angle) ||
                e.PropertyName == nameof(WaypointItem.IsFirst) ||
                e.PropertyName == nameof(WaypointItem.IsLast))
                return;

            // PropertyChanging fires before the new value is stored, so the snapshot taken on the
            // first change of a burst still holds the old value. Derived properties are excluded
            // above because RecalculateWaypointMetrics rewrites them on every item; otherwise each
            // recalculation would start a snapshot.
            SaveUndoStateDebounced();
        }

        private string ListedCommandName(ushort cmd)
        {
            // A command without an enum name comes back as 'CMD_<number>'. It is appended to
            // WaypointCommands so the editor can still show it, and names already listed are not
            // added again.
            var name = MavCmdToName(cmd);
            if (!WaypointCommands.Contains(name))
                WaypointCommands.Add(name);
            return name;
        }

        /// <summary>
        /// Belongs to MainViewModel; this class edits the shared instance rather than keeping its
        /// own copy.
        /// </summary>
        public ObservableCollection<WaypointItem> Waypoints => _mainViewModel.Waypoints;

        /// <summary>
        /// 지도에서 맵 클릭 시 Waypoint 추가 (undo 상태 저장)
        /// </summary>
        public void AddWaypointAt(double lat, double lon)
        {
            // Snapshot first, then suspend. The undo entry is the list without the new point, and
            // setting up the point below adds no second entry.
            SaveUndoStateImmediate();
            _suspendTracking = true;
            try
            {
                // Sequence is provisional until RenumberWaypoints runs. New points are a WAYPOINT
                // at 50 m, with the frame left at WaypointItem's default.
                var wp = new WaypointItem
                {
                    Sequence = Waypoints.Count + 1,
                    Command = "WAYPOINT",
                    Altitude = 50,
                    Latitude = lat,
                    Longitude = lon
                };

                Waypoints.Add(wp);
                RenumberWaypoints();
                RecalculateWaypointMetrics();
                _mainViewModel.PlanStatusText = $"새로운 Waypoint #{wp.Sequence} 추가됨: {lat:F6}, {lon:F6}";
            }
            finally
            {
                _suspendTracking = false;
            }
        }

        [RelayCommand]
        private void AddWaypoint()
        {
            // Each coordinate falls back to a fixed default on its own when the drone's value is
            // exactly 0, which is treated here as having no position.
            double lat = _mainViewModel.DroneLatitude != 0 ? _mainViewModel.DroneLatitude : 37.5665;
            double lon = _mainViewModel.DroneLongitude != 0 ? _mainViewModel.DroneLongitude : 126.978;

            // With existing points, the new one is placed 0.001 degrees beyond the last point in
            // both axes. A last point at (10.000, 20.000) gives (10.001, 20.001).
            if (Waypoints.Count > 0)
            {
                var last = Waypoints.Last();
                lat = last.Latitude + 0.001;
                lon = last.Longitude + 0.001;
            }

            AddWaypointAt(lat, lon);
        }

        [RelayCommand]
        private void DeleteWaypoint(WaypointItem? wp)
        {
            if (wp != null)
            {
                SaveUndoStateImmediate();
                _suspendTracking = true;
                try
                {
                    Waypoints.Remove(wp);
                    RenumberWaypoints();
                    RecalculateWaypointMetrics();
                    // wp was removed before renumbering, so it keeps its old number and the
                    // message reports that number.
                    _mainViewModel.PlanStatusText = $"Waypoint #{wp.Sequence} 삭제됨.";
                }
                finally
                {
                    _suspendTracking = false;
                }
            }
        }

        [RelayCommand]
        private void DuplicateWaypoint(WaypointItem? wp)
        {
            if (wp == null) return;

            // Only items still in the collection are duplicated. The clone goes right after the
            // original, and every later item's number rises by one.
            int idx = Waypoints.IndexOf(wp);
            if (idx < 0) return;

            SaveUndoStateImmediate();
            _suspendTracking = true;
            WaypointItem clone;
            try
            {
                clone = wp.Clone();
                Waypoints.Insert(idx + 1, clone);
                RenumberWaypoints();
                RecalculateWaypointMetrics();
                _mainViewModel.PlanStatusText = $"Waypoint #{wp.Sequence} 복제됨 → #{clone.Sequence}";
            }
            finally
            {
                _suspendTracking = false;
            }
            // Selection runs after tracking resumes, and only when the insert did not throw,
            // because an exception leaves the method before this line.
            _mainViewModel.TriggerSelectWaypoint(clone);
        }

        [RelayCommand]
        private void ClearWaypoints()
        {
            SaveUndoStateImmediate();
            _suspendTracking = true;
            try
            {
                // Clearing needs no renumbering. The metrics recompute to 0 m and 00:00.
                Waypoints.Clear();
                RecalculateWaypointMetrics();
                _mainViewModel.PlanStatusText = "모든 Waypoint가 초기화되었습니다.";
            }
            finally
            {
                _suspendTracking = false;
            }
        }

        [RelayCommand]
        private void MoveWaypointUp(WaypointItem? wp)
        {
            // IndexOf returns -1 for null or an item not in the list, so the idx > 0 test rejects
            // those as well as the first item.
            int idx = Waypoints.IndexOf(wp);
            if (idx > 0)
            {
                SaveUndoStateImmediate();
                // Contents move, not instances. Selecting the instance at idx - 1 keeps the
                // selection on the moved data: moving #3 up swaps indices 2 and 1 and selects
                // index 1, which now holds #3's former content.
                SwapWaypointContent(idx, idx - 1);
                _mainViewModel.TriggerSelectWaypoint(Waypoints[idx - 1]);
            }
        }

        [RelayCommand]
        private void MoveWaypointDown(WaypointItem? wp)
        {
            // The bounds test rejects -1 and the last item. The selection then follows the content
            // to idx + 1, as in MoveWaypointUp.
            int idx = Waypoints.IndexOf(wp);
            if (idx >= 0 && idx < Waypoints.Count - 1)
            {
                SaveUndoStateImmediate();
                SwapWaypointContent(idx, idx + 1);
                _mainViewModel.TriggerSelectWaypoint(Waypoints[idx + 1]);
            }
        }

        /// <summary>
        /// 인덱스 a, b의 WaypointItem 내용만 교환 — 선택 인스턴스 참조를 유지해 선택 outline/dot이 먼저 사라지지 않도록 함
        /// </summary>
        private void SwapWaypointContent(int a, int b)
        {
            // Suspending keeps the eighteen property sets below from starting a debounced
            // snapshot, since the callers have already saved one.
            _suspendTracking = true;
            try
            {
                // Only editable fields are swapped. Sequence, IsFirst and IsLast stay with the
                // position, and RecalculateWaypointMetrics rewrites the derived fields.
                var wa = Waypoints[a];
                var wb = Waypoints[b];
                (wa.Command, wb.Command) = (wb.Command, wa.Command);
                (wa.Param1, wb.Param1) = (wb.Param1, wa.Param1);
                (wa.Param2, wb.Param2) = (wb.Param2, wa.Param2);
                (wa.Param3, wb.Param3) = (wb.Param3, wa.Param3);
                (wa.Param4, wb.Param4) = (wb.Param4, wa.Param4);
                (wa.Latitude, wb.Latitude) = (wb.Latitude, wa.Latitude);
                (wa.Longitude, wb.Longitude) = (wb.Longitude, wa.Longitude);
                (wa.Altitude, wb.Altitude) = (wb.Altitude, wa.Altitude);
                (wa.Frame, wb.Frame) = (wb.Frame, wa.Frame);
                RecalculateWaypointMetrics();
            }
            finally
            {
                _suspendTracking = false;
            }
        }

        /// <summary>
        /// 지도에서 ItemsSource 교체 위치를 인덱스로 이동 (컬렉션 재구성, 참조 유지)
        /// </summary>
        public void MoveWaypoint(int from, int to)
        {
            // Invalid indices and moves onto the same index return before the snapshot, so they
            // leave no empty undo step.
            if (from < 0 || from >= Waypoints.Count || to < 0 || to >= Waypoints.Count || from == to) return;
            SaveUndoStateImmediate();
            _suspendTracking = true;
            try
            {
                // Unlike SwapWaypointContent, the instance itself moves. From 0 to 2 in [A,B,C,D],
                // RemoveAt gives [B,C,D] and Insert gives [B,C,A,D].
                var item = Waypoints[from];
                Waypoints.RemoveAt(from);
                Waypoints.Insert(to, item);
                RenumberWaypoints();
                RecalculateWaypointMetrics();
            }
            finally
            {
                _suspendTracking = false;
            }
        }

        public void RenumberWaypoints()
        {
            // Sequence is 1-based and follows collection order. IsFirst and IsLast mark the ends
            // and are both true for a single item; an empty list changes nothing.
            for (int i = 0; i < Waypoints.Count; i++)
            {
                var wp = Waypoints[i];
                wp.Sequence = i + 1;
                wp.IsFirst = (i == 0);
                wp.IsLast = (i == Waypoints.Count - 1);
            }
        }

        public void RecalculateWaypointMetrics()
        {
            // ToList copies only references, and ComputeMissionMetrics writes each item's
            // Distance, Azimuth, Gradient and Angle, so the live items are updated as well.
            var metrics = ComputeMissionMetrics(
                Waypoints.ToList(),
                GetKnownHome(),
                GetCruiseSpeedMps(),
                GetClimbSpeedMps());

            TotalDistanceMeters = metrics.TotalDistanceMeters;
            // Distances of 1000 m or more show in km with two decimals, so 1500 gives '1.50 km'.
            // Shorter ones show as whole metres, where 999.6 rounds to '1000 m'.
            TotalDistanceText = metrics.TotalDistanceMeters >= 1000d
                ? $"{metrics.TotalDistanceMeters / 1000.0:F2} km"
                : $"{metrics.TotalDistanceMeters:F0} m";

            // Under an hour the time shows as mm:ss, otherwise as hh:mm:ss with total hours. For
            // example, 108 s gives '01:48' and 3725 s gives '01:02:05'.
            var ts = TimeSpan.FromSeconds(metrics.FlightSeconds);
            EstFlightTimeText = ts.TotalHours >= 1
                ? string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds)
                : string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}", ts.Minutes, ts.Seconds);

            MaxAltitudeMeters = metrics.MaxAltitudeMeters;
            MaxAltitudeFrame = metrics.MaxAltitudeFrame;
            HasMixedAltitudeFrames = metrics.MixedAltitudeFrames;
            ElevationGainMeters = metrics.ElevationGainMeters;
            // Counts every item, including commands without coordinates.
            TotalWaypointsCount = Waypoints.Count;
        }

        /// <summary>임무 요약 — 총 거리, 예상 비행시간, 최대고도(및 그 프레임), 프레임 혼용 여부, 누적 상승고도</summary>
        public sealed record MissionMetrics(
            double TotalDistanceMeters,
            double FlightSeconds,
            double MaxAltitudeMeters,
            string MaxAltitudeFrame,
            bool MixedAltitudeFrames,
            double ElevationGainMeters);

        /// <summary>
        /// 미션 거리·시간·최대고도·상승고도 계산. 이륙 명령은 상승 시간만 더하고,
        /// RTL/LAND/VTOL_LAND 이후 항목은 계산하지 않는다.
        /// </summary>
        public static MissionMetrics ComputeMissionMetrics(
            IReadOnlyList<WaypointItem> items,
            (double Lat, double Lon)? home,
            double cruiseSpeedMps,
            double climbSpeedMps)
        {
            // Walks the items once. homeLat and homeLon serve as the position of the last route
            // point, starting at home when one is known. Each leg adds its haversine length, and
            // the total at cruise speed becomes travel time, to which takeoff climb time and
            // per-item hold times are added. For example, a takeoff to 20 m at 2.5 m/s adds 8 s,
            // 1500 m at 15 m/s adds 100 s, and a WAYPOINT with Param1 = 5 adds 5 s, for 113 s.
            double totalDistance = 0d;
            double stationarySeconds = 0d;
            double takeoffAltitudeSeconds = 0d;
            double elevationGain = 0d;
            // Maximum altitude per frame name, compared case-insensitively so 'relative' and
            // 'Relative' share one entry.
            var frameMaxAltitudes = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // home 시뮬레이션용 상태
            bool hasHome = home.HasValue;
            // Without a home, hasHome stays false until the first route point. That point then
            // contributes no distance, and later legs are measured from it.
            double homeLat = home?.Lat ?? 0.0;
            double homeLon = home?.Lon ?? 0.0;

            // The baseline starts at 0 m Relative. A first route point at 30 m Relative, with a
            // known home, therefore counts 30 m of gain.
            double prevAlt = 0.0;
            string prevFrame = "Relative";
            bool missionEnded = false;

            foreach (var wp in items)
            {
                // Derived fields are reset on every item, including those after the mission end,
                // so values from an earlier calculation do not remain.
                wp.Distance = 0;
                wp.Azimuth = 0;
                wp.Gradient = 0;
                wp.Angle = 0;

                // Once RTL, LAND or VTOL_LAND has been seen, the remaining items contribute
                // nothing.
                if (missionEnded) continue;

                // Items whose HasAltitudeFrame is false do not count toward the maxima.
                if (wp.HasAltitudeFrame)
                {
                    frameMaxAltitudes[wp.Frame] = frameMaxAltitudes.TryGetValue(wp.Frame, out var previousMax)
                        ? Math.Max(previousMax, wp.Altitude)
                        : wp.Altitude;
                }

                // A takeoff adds climb time only, with no horizontal distance. Its altitude and
                // frame become the baseline for the next leg's gain.
                if (IsTakeoffCommand(wp.Command))
                {
                    // 절대(Absolute) 고도 이륙은 지면 기준 높이를 알 수 없어 상승 시간에 넣지 않는다.
                    if (!string.Equals(wp.Frame, "Absolute", StringComparison.OrdinalIgnoreCase)
                        && wp.Altitude > 0 && climbSpeedMps > 0)
                        takeoffAltitudeSeconds += wp.Altitude / climbSpeedMps;
                    prevAlt = wp.Altitude;
                    prevFrame = wp.Frame;
                    continue;
                }

                if (IsCommand(wp, "RETURN_TO_LAUNCH"))
                {
                    // hasHome may be true only because an earlier route point set it, so
                    // home.HasValue confirms there is a real home to return to. The RTL leg runs
                    // from the last route point back to that home.
                    if (hasHome && home.HasValue)
                    {
                        double dist = GcsX.Utils.GeoUtils.HaversineMeters(homeLat, homeLon, home.Value.Lat, home.Value.Lon);
                        wp.Distance = dist;
                        // Below 1 mm the bearing is undefined, so 0 is stored.
                        wp.Azimuth = dist > 0.001
                            ? GcsX.Utils.GeoUtils.BearingDegrees(homeLat, homeLon, home.Value.Lat, home.Value.Lon)
                            : 0d;
                        totalDistance += dist;
                    }
                    missionEnded = true;
                    continue;
                }

                // Only steering points move the vehicle. DO_ commands and coordinate-less
                // navigation commands add at most hold time.
                if (IsRoutePoint(wp))
                {
                    if (hasHome)
                    {
                        double dist = GcsX.Utils.GeoUtils.HaversineMeters(homeLat, homeLon, wp.Latitude, wp.Longitude);
                        wp.Distance = dist;
                        totalDistance += dist;
                        wp.Azimuth = dist > 0.001
                            ? GcsX.Utils.GeoUtils.BearingDegrees(homeLat, homeLon, wp.Latitude, wp.Longitude)
                            : 0d;
                        // 고도값은 AMSL/Relative/Terrain이 달라 비교할 수 없으므로,
                        // 이전 웨이포인트의 해석 프레임이 현재 프레임과 같을 때만 상승 성분을 더한다.
                        if (string.Equals(prevFrame, wp.Frame, StringComparison.OrdinalIgnoreCase))
                        {
                            // A 10 m climb over a 100 m leg gives Gradient 10 and Angle atan2(10,
                            // 100), about 5.71 degrees. A descent gives negative values but adds
                            // no gain.
                            double deltaAlt = wp.Altitude - prevAlt;
                            if (deltaAlt > 0)
                                elevationGain += deltaAlt;
                            wp.Gradient = dist > 0.001 ? deltaAlt / dist * 100.0 : 0.0;
                            wp.Angle = dist > 0.001
                                ? Math.Atan2(deltaAlt, dist) * 180.0 / Math.PI
                                : 0.0;
                        }
                    }
                    // The current point becomes the origin of the next leg whether or not a
                    // distance was computed.
                    hasHome = true;
                    homeLat = wp.Latitude;
                    homeLon = wp.Longitude;
                    prevAlt = wp.Altitude;
                    prevFrame = wp.Frame;
                }
                // Hold time is added for every counted item, whether or not it is a route point.
                stationarySeconds += StationarySeconds(wp);

                // The landing item itself is counted in full; only the items after it are skipped.
                if (IsCommand(wp, "LAND") || IsCommand(wp, "VTOL_LAND"))
                    missionEnded = true;
            }

            // A cruise speed of zero or less yields zero travel time instead of a division by
            // zero.
            double travelSeconds = cruiseSpeedMps > 0
                ? totalDistance / cruiseSpeedMps
                : 0d;
            double flightSeconds = travelSeconds + takeoffAltitudeSeconds + stationarySeconds;

            // MAVLink relative frame is home-referenced; Terrain altitudes are above terrain.
            // Rank Relative before Terrain so an existing Relative-plus-Terrain mix summarizes
            // against home instead of silently jumping to the terrain-only band.

            string maxAltFrame = "Relative";
            double maxAlt = 0.0;
            // Picks the first frame present in the order Relative, Terrain, Absolute, not the
            // highest value across frames. With 60 m Relative and 120 m Absolute, the result is 60
            // m Relative with the mixed flag set. A frame name outside these three counts toward
            // the mix but is never chosen.
            foreach (var frame in new[] { "Relative", "Terrain", "Absolute" })
            {
                if (frameMaxAltitudes.TryGetValue(frame, out var value))
                {
                    maxAltFrame = frame;
                    maxAlt = value;
                    break;
                }
            }

            return new MissionMetrics(
                totalDistance,
                flightSeconds,
                maxAlt,
                maxAltFrame,
                frameMaxAltitudes.Count > 1,
                elevationGain);
        }

        /// <summary>
        /// 웨이포인트 위치에 도달한 뒤 차량이 사실상 제자리에 머무는 것으로 간주하는 시간
        /// 비행시간 추정 전용 — 직선/선회 반경 안팎을 판정하지는 않는다.
        /// </summary>
        private static double StationarySeconds(WaypointItem wp)
        {
            // Param1 of WAYPOINT, SPLINE_WAYPOINT and LOITER_TIME is read as hold seconds, clamped
            // at 0.
            if (IsCommand(wp, "WAYPOINT") || IsCommand(wp, "SPLINE_WAYPOINT"))
                return Math.Max(0d, wp.Param1);

            if (IsCommand(wp, "LOITER_TIME"))
                return Math.Max(0d, wp.Param1);

            // DELAY's Param1 counts only when it is non-negative; a negative value adds nothing.
            if (IsCommand(wp, "DELAY"))
                return wp.Param1 >= 0 ? wp.Param1 : 0d;

            // Every other command, including LOITER_TURNS and LOITER_UNLIM, adds no time.
            return 0d;
        }

        private double GetClimbSpeedMps()
        {
            // 상승 속도: Copter WPNAV_SPEED_UP(cm/s) → Plane TECS_CLMB_MAX(m/s), 없으면 기본값
            var p = _mainViewModel.Parameters;
            if (p != null)
            {
                // WPNAV_SPEED_UP is in cm/s, so 250 becomes 2.5 m/s. Zero or negative values fall
                // through to the next source.
                if (p.TryGetValue("WPNAV_SPEED_UP", out float climbCmS) && climbCmS > 0)
                    return climbCmS / 100.0;
                if (p.TryGetValue("TECS_CLMB_MAX", out float tecsClimb) && tecsClimb > 0)
                    return tecsClimb;
            }
            // Fallback when Parameters is null or holds no positive climb value.
            return 2.5;
        }

        private static bool IsCommand(WaypointItem wp, string name) =>
            string.Equals(wp.Command, name, StringComparison.OrdinalIgnoreCase);

        // TAKEOFF와 VTOL_TAKEOFF는 둘 다 이륙 명령 — 경로 반전·방문 수집에서 동일하게 제외한다
        private static bool IsTakeoffCommand(string name)
            => string.Equals(name, "TAKEOFF", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "VTOL_TAKEOFF", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The three commands after which the metrics and the airspace path stop.
        /// </summary>
        private static bool IsMissionEndCommand(string name)
            => string.Equals(name, "RETURN_TO_LAUNCH", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "LAND", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "VTOL_LAND", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 임무에 넣을 수 있는 실제 내비게이션 명령인지 판단한다 (이름 문자열 분기 대신 MAV_CMD 사용).
        /// </summary>
        public static bool IsNavCommand(string? name)
        {
            // Resolves the name to its MAV_CMD number. CommandToMavCmd returns NAV_WAYPOINT for
            // names it cannot resolve, so such a name is counted as a navigation command here.
            if (string.IsNullOrEmpty(name)) return false;
            ushort cmd = CommandToMavCmd(name);
            // NAV 범위(≤95), NAV_SET_YAW_SPEED(213), NAV_SCRIPT_TIME(42702), NAV_ATTITUDE_TIME(42703)
            return cmd <= 95
                || cmd == 213
                || cmd == 42702
                || cmd == 42703;
        }

        /// <summary>
        /// 좌표가 있는 실제 조향 경로점인지 판단한다.
        /// TAKEOFF는 이륙 절차이고 LAND/RTL은 임무 종료 지점이므로 경로 반전·방문 수집 모두에서 제외한다.
        /// </summary>
        public static bool IsRoutePoint(WaypointItem wp) =>
            wp.IsMapWaypoint && IsNavCommand(wp.Command) && !IsTakeoffCommand(wp.Command);

        /// <summary>
        /// Excludes RTL, LAND and VTOL_LAND, which TryReverseMission checks separately.
        /// </summary>
        private static bool IsReversibleRoutePoint(WaypointItem wp) =>
            IsRoutePoint(wp) && !IsMissionEndCommand(wp.Command);

        private (double Lat, double Lon)? GetKnownHome()
        {
            // A coordinate pair counts as set when either value is nonzero. A vehicle home from an
            // earlier connection is skipped, and the drone position is tried next.
            if (_mainViewModel.HomeLatitude != 0 || _mainViewModel.HomeLongitude != 0)
            {
                // FC에서 받은 이전 연결 세션의 HOME은 유효하지 않은 시작점
                if (!IsTrackedHomeStale)
                    return (_mainViewModel.HomeLatitude, _mainViewModel.HomeLongitude);
            }
            if (_mainViewModel.DroneLatitude != 0 || _mainViewModel.DroneLongitude != 0)
            {
                return (_mainViewModel.DroneLatitude, _mainViewModel.DroneLongitude);
            }
            // A null result makes ComputeMissionMetrics and the airspace path start at the first
            // route point instead of home.
            return null;
        }

        private double GetCruiseSpeedMps()
        {
            // 미션 비행시간은 순항 속도 파라미터를 차례로 확인해 사용한다.
            var p = _mainViewModel.Parameters;
            if (p != null)
            {
                // Sources are checked in order and the first positive value wins. WPNAV_SPEED and
                // TRIM_ARSPD_CM are in cm/s and are divided by 100, so 500 becomes 5 m/s;
                // AIRSPEED_CRUISE and CRUISE_SPEED are used as m/s.
                if (p.TryGetValue("WPNAV_SPEED", out float speedCmS) && speedCmS > 0)
                    return speedCmS / 100.0;
                if (p.TryGetValue("AIRSPEED_CRUISE", out float planeCruise) && planeCruise > 0)
                    return planeCruise;
                if (p.TryGetValue("TRIM_ARSPD_CM", out float trimSpeedCmS) && trimSpeedCmS > 0)
                    return trimSpeedCmS / 100.0;
                if (p.TryGetValue("CRUISE_SPEED", out float legacyCruise) && legacyCruise > 0)
                    return legacyCruise;
            }
            // Default when Parameters is null or no parameter gives a positive speed.
            return 15.0;
        }

        /// <summary>
        /// Only a vehicle home recorded in an earlier session is stale. A file home, or a home with
        /// no recorded source, is never stale.
        /// </summary>
        private bool IsTrackedHomeStale =>
            _homeSource == HomeSource.Vehicle && _homeSessionId != _connectionSessionId;

        private (double Lat, double Lon) GetMissionHome()
        {
            // Follows the same order as GetKnownHome but always returns a position, falling back
            // to the first waypoint and finally (0, 0). Uploads and saved files always carry a
            // home row.
            if (_mainViewModel.HomeLatitude != 0 || _mainViewModel.HomeLongitude != 0)
            {
                // 이전 연결의 HOME은 파일/로그로 불러온 것이 아니면 유효하지 않음
                if (!IsTrackedHomeStale)
                    return (_mainViewModel.HomeLatitude, _mainViewModel.HomeLongitude);
            }
            if (_mainViewModel.DroneLatitude != 0 || _mainViewModel.DroneLongitude != 0)
            {
                return (_mainViewModel.DroneLatitude, _mainViewModel.DroneLongitude);
            }
            if (Waypoints.Count > 0)
            {
                return (Waypoints[0].Latitude, Waypoints[0].Longitude);
            }
            return (0, 0);
        }

        /// <summary>
        /// 임무 순서 반전. 반전할 수 없는 경우(점프, 좌표 있는 순서 무관 명령, 반전 후 위치가
        /// 무의미해지는 명령) 이유 문자열을 돌려준다 — 경로 중간에 이륙/착륙 명령을 넣으면
        /// 항법 의도가 달라져 비정상적인 비행경로가 될 수 있다.
        /// </summary>
        public static string? TryReverseMission(IReadOnlyList<WaypointItem> items, out List<WaypointItem> reversed)
        {
            // reversed is first set to an unchanged copy, so the out value is defined even when a
            // refusal is returned.
            reversed = items.ToList();

            // 점프 명령(DO_JUMP, DO_JUMP_TAG, JUMP_TAG)은 순서를 뒤집으면 자신이 가리키던
            // 대상과 앞에서 참조되던 시퀀스 번호가 모두 달라진다.
            var jumps = items.Where(w => IsCommand(w, "DO_JUMP") || IsCommand(w, "DO_JUMP_TAG") || IsCommand(w, "JUMP_TAG")).Select(w => w.Sequence).ToList();
            // The refusal lists the jump items' Sequence numbers, for example '#4, #9'.
            if (jumps.Count > 0)
                return "점프 명령(#" + string.Join(", #", jumps) + ")이 있어 순서를 반전할 수 없습니다. 반전하면 점프 대상이 다른 항목을 가리키게 됩니다.";

            // Indices of route points that may be reversed. Items before the first and after the
            // last of them keep their places.
            var mapPointIndices = Enumerable.Range(0, items.Count)
                .Where(i => IsReversibleRoutePoint(items[i])).ToList();

            // With fewer than two such points there is nothing to reverse.
            if (mapPointIndices.Count < 2)
                return "반전할 경로 웨이포인트가 2개 미만입니다.";

            int routeStart = mapPointIndices[0];
            int routeEnd = mapPointIndices[mapPointIndices.Count - 1];
            var chunks = new List<List<WaypointItem>>();
            var unsafeWithinRouteCommands = new List<int>();
            var unplacedRouteCommands = new List<int>();

            // 첫 조향 경로점부터 마지막 조향 경로점까지 [경로점, 그 경로점에 귀속된 명령들] 청크 단위로 반전한다.
            int i = routeStart;
            // Take TAKEOFF, A, X, B, C, RTL, where X is a navigation command without map
            // coordinates. The chunks are [A, X], [B], [C]; reversed, they give TAKEOFF, C, B, A,
            // X, RTL, so X still follows A.
            while (i <= routeEnd)
            {
                var item = items[i];
                if (IsReversibleRoutePoint(item))
                {
                    var chunk = new List<WaypointItem> { item };
                    i++;
                    // 좌표 없는 내비게이션 명령은 직전 경로점에 귀속된다.
                    while (i < items.Count
                        && !IsReversibleRoutePoint(items[i])
                        && IsNavCommand(items[i].Command)
                        && !items[i].IsMapWaypoint
                        && !IsMissionEndCommand(items[i].Command)
                        && !IsTakeoffCommand(items[i].Command))
                    {
                        chunk.Add(items[i]);
                        i++;
                    }
                    // Coordinate-less navigation commands after the last route point join its
                    // chunk, which is why the inner loop may run past routeEnd.
                    chunks.Add(chunk);
                }
                else
                {
                    // 경로 중간의 이륙/임무 종료 명령은 항법 의도 자체가 바뀌므로 반전하지 않는다.
                    // 그 밖의 명령은 반전 후 실행 지점을 정할 수 없다.
                    if (IsTakeoffCommand(item.Command) || IsMissionEndCommand(item.Command))
                        unsafeWithinRouteCommands.Add(item.Sequence);
                    else
                        unplacedRouteCommands.Add(item.Sequence);
                    // Refused items are skipped rather than returned at once, so all of them are
                    // collected and reported together.
                    i++;
                }
            }
            // The first index after the last chunk, possibly beyond routeEnd. Everything from here
            // on keeps its original order.
            int routeTail = i;

            // 첫 경로점보다 앞선 착륙/RTL 명령도 반전할 수 없는 경우로 본다.
            for (int n = 0; n < routeStart; n++)
            {
                // A takeoff before the first route point is allowed and stays in the prefix; a
                // mission-end item there is refused.
                if (IsMissionEndCommand(items[n].Command))
                    unsafeWithinRouteCommands.Add(items[n].Sequence);
            }

            // Takeoff and landing refusals are reported before refusals for unplaced commands.
            if (unsafeWithinRouteCommands.Count > 0)
                return "경로 중간에 이륙/착륙/RTL 명령(#" + string.Join(", #", unsafeWithinRouteCommands) + ")이 있어 순서를 반전할 수 없습니다.";
            if (unplacedRouteCommands.Count > 0)
                return "웨이포인트 사이의 명령(#" + string.Join(", #", unplacedRouteCommands) + ")은 반전 후 어느 지점에서 실행해야 할지 정할 수 없어 반전하지 않았습니다. 해당 명령을 경로 앞(이륙 뒤)이나 끝(RTL 앞)으로 옮기거나 지운 뒤 다시 시도하세요.";

            // Only the chunk order changes. Items inside each chunk keep their order, and the
            // prefix before routeStart stays first.
            chunks.Reverse();
            reversed = items.Take(routeStart)
                .Concat(chunks.SelectMany(c => c))
                .Concat(items.Skip(routeTail))
                .ToList();
            return null;
        }

        [RelayCommand]
        private void ReverseMission()
        {
            // Zero or one item has nothing to reverse.
            if (Waypoints.Count <= 1) return;

            // Works on a copy, so a refusal leaves the plan untouched and only shows the reason.
            string? refusal = TryReverseMission(Waypoints.ToList(), out var reversed);
            if (refusal != null)
            {
                _mainViewModel.PlanStatusText = refusal;
                return;
            }

            // The snapshot is taken only after reversal is known to succeed, so a refusal leaves
            // no undo step.
            SaveUndoStateImmediate();
            StartBulkOperation();
            try
            {
                // The same instances are re-added in the new order, and RenumberWaypoints then
                // matches their sequences to their positions.
                Waypoints.Clear();
                foreach (var wp in reversed)
                    Waypoints.Add(wp);

                RenumberWaypoints();
                RecalculateWaypointMetrics();
                _mainViewModel.PlanStatusText = "임무 웨이포인트 순서가 반전되었습니다.";
            }
            finally
            {
                EndBulkOperation();
            }
        }

        [RelayCommand]
        private void BatchSetAltitude(object? arg)
        {
            if (Waypoints.Count == 0) return;

            // The argument's string form is parsed with the invariant culture. Null or unparsable
            // input uses 50 m, and '120.4' sets 120.4 m, which the status shows as '120m'.
            double targetAlt = 50.0;
            if (arg != null && double.TryParse(arg.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                targetAlt = parsed;
            }

            SaveUndoStateImmediate();
            StartBulkOperation();
            try
            {
                // Every item gets the altitude, including commands without coordinates.
                foreach (var wp in Waypoints)
                    wp.Altitude = targetAlt;

                RecalculateWaypointMetrics();
                _mainViewModel.PlanStatusText = $"모든 웨이포인트 고도가 {targetAlt:F0}m로 일괄 변경되었습니다.";
            }
            finally
            {
                EndBulkOperation();
            }
        }

        [RelayCommand]
        private void BatchSetFrame(string? targetFrame)
        {
            // A null or empty frame name is rejected. Any other string is stored as given, and
            // FrameToMavFrame later maps unknown names to the relative frame.
            if (Waypoints.Count == 0 || string.IsNullOrEmpty(targetFrame)) return;

            SaveUndoStateImmediate();
            StartBulkOperation();
            try
            {
                foreach (var wp in Waypoints)
                    wp.Frame = targetFrame;

                _mainViewModel.PlanStatusText = $"모든 웨이포인트 프레임이 '{targetFrame}'(으)로 일괄 변경되었습니다.";
            }
            finally
            {
                EndBulkOperation();
            }
        }

        /// <summary>
        /// IncludeCancelCommand generates a cancel command that cancels commandToken. CanExecute
        /// blocks a start while another transfer runs.
        /// </summary>
        [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanStartMissionTransfer))]
        private async Task UploadMission(CancellationToken commandToken)
        {
            // A second guard for callers that execute the command without checking CanExecute.
            if (_missionTransferActive)
            {
                _mainViewModel.PlanStatusText = "다른 임무 전송이 진행 중입니다.";
                return;
            }

            SetMissionTransferActive(true);
            // Cleared before each upload so that only this upload's dialog answer can trigger a
            // reload.
            _reloadAfterTransfer = false;
            try
            {
                await UploadMissionCore(commandToken);
            }
            finally
            {
                SetMissionTransferActive(false);
            }

            // Runs after the finally has cleared the busy flag. Inside the try, DownloadMission
            // would see _missionTransferActive and refuse.
            if (_reloadAfterTransfer)
            {
                _reloadAfterTransfer = false;
                await DownloadMissionCommand.ExecuteAsync(null);
            }
        }

        private async Task UploadMissionCore(CancellationToken commandToken)
        {
            if (!_mainViewModel.IsConnected)
            {
                _mainViewModel.PlanStatusText = "기체가 연결되어 있지 않습니다.";
                return;
            }

            if (Waypoints.Count == 0)
            {
                _mainViewModel.PlanStatusText = "업로드할 Waypoint가 없습니다.";
                return;
            }

            // The airspace check comes before the items are built. Declining, or having no dialog,
            // cancels the upload with nothing sent.
            if (!await ConfirmAirspaceClearAsync())
            {
                _mainViewModel.PlanStatusText = "비행금지구역 침범으로 업로드를 취소했습니다.";
                return;
            }


            // Home becomes item 0 and the waypoints follow from 1.
            var missionItems = BuildMissionItems();

            // Progress<T> posts reports to the context it was created on, so status updates from
            // the service run on the UI thread.
            var progress = new Progress<(int done, int total)>(p =>
                _mainViewModel.PlanStatusText = $"임무 업로드 중... ({p.done}/{p.total} 항목)");

            _mainViewModel.PlanStatusText = $"임무 업로드 중... (0/{missionItems.Count} 항목)";
            // Linked so that both the generated cancel command and a connection change, through
            // _missionCts, can cancel the transfer.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(commandToken);
            _missionCts = cts;
            bool success;
            try
            {
                success = await _mainViewModel.MavLinkService
                    .UploadMissionAsync(missionItems, progress, cts.Token);
            }
            finally
            {
                // Reset before the source is disposed at method end, so later connection changes
                // no longer reach it.
                _missionCts = null;
            }
            // Cancellation is checked before success. A cancelled upload may have left part of the
            // new mission on the vehicle, so it is reported as unknown rather than as a plain
            // failure.
            if (cts.IsCancellationRequested)
            {
                // 취소 시점에 이미 FC가 받아들인 항목은 FC 개수가 바뀌므로 FC 임무는 부분 갱신된
                // 상태일 수 있다 — 화면에는 실제 상태가 불명확함을 표시한다.
                await ReportIndeterminateMissionAsync("임무 업로드가 취소되었습니다.");
                return;
            }

            if (!success)
            {
                await ReportIndeterminateMissionAsync("임무 업로드 실패 (타임아웃 또는 기체 거부).");
                return;
            }

            // Reports the editor's item count; the home item 0 is not included.
            _mainViewModel.PlanStatusText = $"임무 업로드 성공! ({Waypoints.Count}개의 Waypoint가 기체에 저장됨)";
        }

        private async Task ReportIndeterminateMissionAsync(string reason)
        {
            var ask = _mainViewModel.ShowConfirmAsync;
            // Without a dialog or a connection, only the status text is set and no reload is
            // offered.
            if (ask == null || !_mainViewModel.IsConnected)
            {
                _mainViewModel.PlanStatusText = reason
                    + " 기체에 저장된 임무는 현재 알 수 없는 상태입니다 (일부만 기록되었을 수"
                    + " 있음). 화면의 계획은 기체 내용과 다를 수 있습니다."
                    + " 기체의 실제 임무를 확인하려면 임무를 다시 읽어오세요.";
                return;
            }

            // 한 번의 확인 대화상자에서 상태 불명 사실과 FC 임무 다시 읽기 선택을 함께 묻는다
            // (연속된 대화상자 방지)
            _mainViewModel.PlanStatusText = reason
                + " 기체에 저장된 임무는 현재 알 수 없는 상태입니다 (일부만 기록되었을 수"
                + " 있음). 화면의 계획은 기체 내용과 다를 수 있습니다.";
            bool reloadAnswer = await ask(
                "⚠ 기체 임무 상태 불명",
                reason + "\n\n기체에 저장된 임무는 현재 알 수 없는 상태입니다 (일부만 기록되었을 수 있음)."
                + " 화면의 계획은 기체 내용과 다를 수 있습니다.\n\n"
                + "지금 기체에서 임무를 다시 읽어와 실제 내용을 확인할까요?\n"
                + "(현재 화면의 계획은 기체 내용으로 대체되며, 실행 취소로 되돌릴 수 있습니다.)",
                "다시 읽기");
            // Only records the answer. UploadMission performs the reload once the busy flag is
            // cleared.
            if (reloadAnswer)
                _reloadAfterTransfer = true;
        }

        private async Task<bool> ConfirmAirspaceClearAsync()
        {
            // Uses GetKnownHome, which may be null, unlike the upload items, which always include
            // a home.
            var route = BuildAirspaceCheckPath(Waypoints.ToList(), GetKnownHome());
            // A path without route points has nothing to check, and the upload may proceed.
            if (route.Count == 0)
                return true;

            var bad = Services.AirspaceService.Instance.CheckMissionPathViolations(route.Select(p => (p.Lat, p.Lon)).ToList());
            if (bad.Count == 0)
                return true;

            // Violation indices are treated as 1-based path positions, so index 1 is route[0]. A
            // point with Seq 0 is labelled as home, giving lines such as home → WP 1.
            string zoneMessage(int pathIndex)
                => route[pathIndex - 1].Seq != 0 ? $"WP {route[pathIndex - 1].Seq}" : "홈";
            // Crossing-only violations name the segment from that point to the next; the others
            // name the point that lies inside the zone.
            string violationMessage(
                (int SegmentIndex, double Lat, double Lon,
                Services.AirspaceZone Zone, bool CrossingOnly) v)
                => v.CrossingOnly
                    ? $"• {zoneMessage(v.SegmentIndex)} → {zoneMessage(v.SegmentIndex + 1)} 구간이 {v.Zone.Name} 통과"
                    : $"• {zoneMessage(v.SegmentIndex)}가 {v.Zone.Name} 내부";
            // At most ten lines are listed. With 13 violations, the summary ends with a line
            // reporting 3 more.
            var list = bad.Take(10).Select(violationMessage);
            string summary = string.Join("\n", list);
            if (bad.Count > 10)
                summary += $"\n… 외 {bad.Count - 10}건";

            var ask = _mainViewModel.ShowConfirmAsync;
            // Without a dialog the upload is refused rather than allowed.
            if (ask == null)
                return false;

            return await ask(
                "⚠ 비행금지구역 경고",
                $"이 임무는 비행금지·제한구역을 침범합니다:\n\n{summary}\n\n그래도 업로드할까요?",
                "업로드");
        }

        /// <summary>경로점만 모아 중복/DO 명령/마지막 명령 규칙을 적용</summary>
        public static List<(double Lat, double Lon, int Seq)> BuildAirspaceCheckPath(
            IReadOnlyList<WaypointItem> items, (double Lat, double Lon)? home)
        {
            // HOME(0), 좌표가 있는 조향 경로점, RTL이면 다시 HOME(0) 순서로 경로를 만든다.
            // RTL/LAND/VTOL_LAND 이후 항목은 넣지 않는다.
            var route = new List<(double Lat, double Lon, int Seq)>();
            // Home is added as Seq 0 when known, followed by route points in order. For home, 1
            // WAYPOINT, 2 DO_SET_SERVO, 3 WAYPOINT, 4 RTL, the path is home, 1, 3, home.
            if (home is (double l, double n) first) route.Add((l, n, 0));

            foreach (var wp in items)
            {
                if (IsCommand(wp, "RETURN_TO_LAUNCH"))
                {
                    if (home is (double lat, double lon) second)
                        route.Add((lat, lon, 0));
                    break;
                }
                // LAND and VTOL_LAND are tested after this add, so a landing route point is
                // included before the walk stops.
                if (IsRoutePoint(wp)) route.Add((wp.Latitude, wp.Longitude, wp.Sequence));
                if (IsCommand(wp, "LAND")) break;
                if (IsCommand(wp, "VTOL_LAND")) break;
            }

            // 경로점 없이 HOME만 남으면 빈 목록(체크 생략)
            if (!route.Any(p => p.Seq != 0)) return new List<(double, double, int)>();
            return route;
        }

        [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanStartMissionTransfer))]
        private async Task DownloadMission(CancellationToken commandToken)
        {
            // Same guard as the upload for direct execution while another transfer runs.
            if (_missionTransferActive)
            {
                _mainViewModel.PlanStatusText = "다른 임무 전송이 진행 중입니다.";
                return;
            }

            SetMissionTransferActive(true);
            try
            {
                await DownloadMissionCore(commandToken);
            }
            finally
            {
                SetMissionTransferActive(false);
            }
        }

        private async Task DownloadMissionCore(CancellationToken commandToken)
        {
            if (!_mainViewModel.IsConnected)
            {
                _mainViewModel.PlanStatusText = "기체가 연결되어 있지 않습니다.";
                return;
            }

            _mainViewModel.PlanStatusText = "임무 읽는 중...";

            var progress = new Progress<(int done, int total)>(p =>
                _mainViewModel.PlanStatusText = $"임무 읽는 중... ({p.done}/{p.total} 항목)");

            List<MissionItemData>? items;
            bool downloadCanceled;
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(commandToken))
            {
                // Same linked-source pattern as the upload, so a connection change also cancels
                // the read.
                _missionCts = cts;
                try
                {
                    items = await _mainViewModel.MavLinkService.DownloadMissionAsync(progress, cts.Token);
                }
                finally
                {
                    _missionCts = null;
                }
                // Read before disposal. A cancellation takes priority over any items returned.
                downloadCanceled = cts.IsCancellationRequested;
            }
            if (downloadCanceled)
            {
                _mainViewModel.PlanStatusText = "임무 읽기가 취소되었습니다. 화면의 계획은 그대로입니다.";
                return;
            }
            // null means a failed read. An empty or home-only list is a valid empty mission.
            if (items == null)
            {
                _mainViewModel.PlanStatusText = "임무 읽기 실패 (타임아웃). 화면의 계획은 그대로입니다.";
                return;
            }

            // FC가 비어 있으면 화면도 비운다(확인 후) — MISSION_COUNT=0도 성공 응답이라
            // 화면을 그대로 두면 사용자는 FC에 임무가 있는 것으로 오인한다
            // (집 위치가 있어도 임무 웨이포인트가 없으면 빈 임무)
            bool fcHasNoMission = items.Count(i => i.Seq != 0) == 0;
            // A vehicle mission holding only home counts as empty. Confirmation is asked only when
            // the editor has waypoints to lose, and without a dialog the plan is replaced without
            // asking.
            if (fcHasNoMission && Waypoints.Count > 0)
            {
                var ask = _mainViewModel.ShowConfirmAsync;
                if (ask != null && !await ask(
                    "임무 없음",
                    "기체에 저장된 임무가 없습니다.\n\n" +
                    $"화면의 Waypoint {Waypoints.Count}개를 지우고 빈 임무로 대체할까요?",
                    "지우기"))
                {
                    _mainViewModel.PlanStatusText = "기체에 저장된 임무가 없습니다. 화면의 계획은 그대로 두었습니다.";
                    return;
                }
            }

            // Taken after confirmation, so the replacement can be undone.
            SaveUndoStateImmediate();
            _suspendTracking = true;
            try
            {
                Waypoints.Clear();
                int newSeq = 1;
                foreach (var item in items)
                {
                    if (item.Seq == 0) // Home
                    {
                        // These setters can reach the property-changed handler, which classifies
                        // the home as Vehicle. MarkHomeFromVehicle is also called directly, so the
                        // source and session are set here regardless.
                        _mainViewModel.HomeLatitude = item.Lat;
                        _mainViewModel.HomeLongitude = item.Lon;
                        // Mark the reloaded HOME as belonging to the current connection
                        MarkHomeFromVehicle();
                    }
                    else
                    {
                        // The vehicle's sequence numbers are not kept. Items are numbered 1, 2, 3
                        // in received order, so any gaps close.
                        Waypoints.Add(new WaypointItem
                        {
                            Sequence = newSeq++,
                            Command = ListedCommandName(item.Command),
                            Param1 = item.Param1,
                            Param2 = item.Param2,
                            Param3 = item.Param3,
                            Param4 = item.Param4,
                            Latitude = item.Lat,
                            Longitude = item.Lon,
                            Altitude = item.Alt,
                            Frame = MavFrameToName(item.Frame)
                        });
                    }
                }

                RenumberWaypoints();
                RecalculateWaypointMetrics();
                _mainViewModel.PlanStatusText = $"임무 읽기 완료! ({Waypoints.Count}개의 Waypoint를 기체에서 읽어옴)";
            }
            finally
            {
                _suspendTracking = false;
            }
        }

        [RelayCommand]
        private async Task LoadWaypointsFromFile()
        {
            var picker = _mainViewModel.OpenWaypointFilePickerAsync;
            // With no picker configured there is nothing to do.
            if (picker == null) return;

            try
            {
                var stream = await picker();
                // A null stream ends the load without any message.
                if (stream == null) return;

                // The stream is disposed together with the reader. Exceptions up to the end of the
                // method are reported in the status text.
                using (stream)
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                {
                    var header = await reader.ReadLineAsync();
                    // Only the header prefix is checked, so any 'QGC WPL' version line is
                    // accepted.
                    if (header == null || !header.Trim().StartsWith("QGC WPL"))
                    {
                        _mainViewModel.PlanStatusText = "올바르지 않은 Waypoint 파일 형식입니다.";
                        return;
                    }

                    var lines = new List<string>();
                    while (await reader.ReadLineAsync() is { } line)
                        lines.Add(line);

                    var parsed = ParseWaypointFileLines(lines, 2);

                    // A partly unreadable file needs confirmation. Without a dialog, or on
                    // refusal, nothing changes, not even home, because home is applied only in the
                    // loop below.
                    if (parsed.Rejected.Count > 0)
                    {
                        // 실제 임무 명령으로 보낼 수 없는 줄(좌표 오류·파라미터 유실)을
                        // 보내는 임무로 오해하지 않도록 실제 줄 번호와 함께 알린다
                        string summary = $"읽을 수 없는 줄 {parsed.Rejected.Count}개: "
                            + string.Join(", ", parsed.Rejected.Take(10).Select(r => $"{r.LineNumber}행({r.Reason})"))
                            + (parsed.Rejected.Count > 10 ? $" 외 {parsed.Rejected.Count - 10}행" : "");
                        // The item count offered in the dialog excludes home rows (Seq 0).
                        var ask = _mainViewModel.ShowConfirmAsync;
                        if (ask == null || !await ask(
                            "⚠ Waypoint 파일 일부 오류",
                            $"{summary}\n\n이 줄들을 제외한 {parsed.Rows.Count(r => r.Seq != 0)}개 항목만 불러올까요?",
                            "불러오기"))
                        {
                            _mainViewModel.PlanStatusText = "Waypoint 파일을 불러오지 않았습니다. " + summary;
                            return;
                        }
                    }

                    var loadedItems = new List<WaypointItem>();
                    int seq = 1;
                    foreach (var row in parsed.Rows)
                    {
                        // The file's own sequence numbers only identify home (0). Every other row
                        // is renumbered 1, 2, 3 in file order.
                        int fileSeq = row.Seq;
                        int frameIdx = row.Frame;
                        int cmdIdx = row.Command;
                        double p1 = row.Param1;
                        double p2 = row.Param2;
                        double p3 = row.Param3;
                        double p4 = row.Param4;
                        double lat = row.Lat;
                        double lon = row.Lon;
                        double alt = row.Alt;
                        
                        if (fileSeq == 0) // HOME
                        {
                            // The flag makes the home-change handler mark this home as File, and
                            // MarkHomeFromFile then sets it directly too. If there are several Seq
                            // 0 rows, the last one wins.
                            _settingHomeFromFile = true;
                            try
                            {
                                _mainViewModel.HomeLatitude = lat;
                                _mainViewModel.HomeLongitude = lon;
                            }
                            finally
                            {
                                _settingHomeFromFile = false;
                            }
                            MarkHomeFromFile();
                        }
                        else
                        {
                            // The byte and ushort casts stay in range because
                            // ParseWaypointFileLines rejected frames outside 0–255 and commands
                            // outside the ushort range.
                            loadedItems.Add(new WaypointItem
                            {
                                Sequence = seq++,
                                Command = ListedCommandName((ushort)cmdIdx),
                                Frame = MavFrameToName((byte)frameIdx),
                                Param1 = p1,
                                Param2 = p2,
                                Param3 = p3,
                                Param4 = p4,
                                Latitude = lat,
                                Longitude = lon,
                                Altitude = alt
                            });
                        }
                    }

                    // The snapshot covers waypoints only. Home was already changed above and is
                    // not part of any undo state.
                    SaveUndoStateImmediate();
                    _suspendTracking = true;
                    try
                    {
                        Waypoints.Clear();
                        foreach (var item in loadedItems)
                        {
                            Waypoints.Add(item);
                        }

                        RenumberWaypoints();
                        RecalculateWaypointMetrics();
                        // When lines were rejected, up to ten of their line numbers are repeated
                        // in the status, followed by an ellipsis if there are more.
                        _mainViewModel.PlanStatusText = parsed.Rejected.Count == 0
                            ? $"파일에서 {Waypoints.Count}개의 Waypoint를 읽어왔습니다."
                            : $"파일에서 {Waypoints.Count}개의 Waypoint를 읽어왔습니다. 제외된 줄 {parsed.Rejected.Count}개: "
                                + string.Join(", ", parsed.Rejected.Take(10).Select(r => r.LineNumber))
                                + (parsed.Rejected.Count > 10 ? " …" : "");
                    }
                    finally
                    {
                        _suspendTracking = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Picker, I/O and parse errors end up here and are shown in the status text
                // instead of propagating.
                _mainViewModel.PlanStatusText = "Waypoint 로드 실패: " + ex.Message;
            }
        }

        /// <summary>파일에서 읽은 줄 한 줄 (대응하는 우리 좌표계 변환 없이 원본 그대로)</summary>
        public sealed record WaypointFileRow(
            int Seq, int Frame, int Command,
            double Param1, double Param2, double Param3, double Param4,
            double Lat, double Lon, double Alt);

        /// <summary>해석할 수 없어 제외된 줄</summary>
        public sealed record WaypointFileRejection(int LineNumber, string Reason);

        /// <summary>QGC WPL 본문을 해석한 결과 — 받아들인 행과 제외된 줄을 함께 돌려준다</summary>
        public sealed record WaypointFileParseResult(
            List<WaypointFileRow> Rows,
            List<WaypointFileRejection> Rejected);

        /// <summary>
        /// QGC WPL 임무 텍스트 파일 본문(헤더 이후 줄)을 해석한다.
        /// 빈 줄과 '#' 주석은 건너뛰고, 필드가 모자라거나 값이 잘못된 줄은 실제 줄 번호와 함께
        /// 제외 목록에 넣는다 (기본값 0 치환 금지 — 좌표가 (0,0)으로 변조되는 것 방지).
        /// </summary>
        public static WaypointFileParseResult ParseWaypointFileLines(IEnumerable<string> lines, int firstLineNumber)
        {
            var rows = new List<WaypointFileRow>();
            var rejected = new List<WaypointFileRejection>();
            var invariant = CultureInfo.InvariantCulture;

            // lineNumber counts every line, including blank and comment lines, so rejection
            // numbers match the file.
            int lineNumber = firstLineNumber - 1;
            foreach (var line in lines)
            {
                lineNumber++;
                // A line whose first non-blank character is '#' is a comment.
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
                    continue;

                // Fields may be separated by any run of tabs or spaces. The layout is 0 seq, 1
                // current, 2 frame, 3 command, 4–7 params, 8 lat, 9 lon, 10 alt, 11 autocontinue;
                // fields 1 and 11 are not read, and fields beyond 12 are ignored.
                var parts = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 12)
                {
                    // 빈 칸을 0.0으로 채우면 손상된 임무가 정상 임무로 기록되므로 거부한다
                    rejected.Add(new(lineNumber, $"필드 {parts.Length}개, 12개 필요"));
                    continue;
                }

                // 현재 GCS 형식은 QGC WPL 110의 12필드다.
                if (!int.TryParse(parts[0], NumberStyles.Integer, invariant, out var seq)
                    || !int.TryParse(parts[2], NumberStyles.Integer, invariant, out var frame)
                    || !int.TryParse(parts[3], NumberStyles.Integer, invariant, out var command)
                    || frame is < 0 or > 255 || command is < 0 or > ushort.MaxValue)
                {
                    // The frame must fit a byte and the command a ushort, which the callers' casts
                    // rely on.
                    rejected.Add(new(lineNumber, "번호/프레임/명령 값 오류"));
                    continue;
                }

                // values[0..3] hold param1–4 from fields 4–7, and values[4..6] hold lat, lon and
                // alt from fields 8–10. Only the last three must be finite, so a param such as
                // 'NaN' is accepted.
                var values = new double[7];
                int badValueIndex = -1;
                for (int i = 0; i < values.Length; i++)
                {
                    if (!double.TryParse(parts[4 + i], NumberStyles.Float, invariant, out values[i])
                        || (i >= 4 && !double.IsFinite(values[i])))
                    {
                        badValueIndex = i;
                        break;
                    }
                }
                if (badValueIndex >= 0)
                {
                    // A bad field 9 gives index 5 and is reported as longitude. A bad field 6
                    // gives index 2 and is reported as 'param3'.
                    string field = badValueIndex switch
                    {
                        >= 4 and < 7 => new[] { "위도", "경도", "고도" }[badValueIndex - 4],
                        _ => $"param{badValueIndex + 1}"
                    };
                    rejected.Add(new(lineNumber, $"{field} 값 오류"));
                    continue;
                }

                rows.Add(new WaypointFileRow(
                    seq,
                    frame,
                    command,
                    values[0],
                    values[1],
                    values[2],
                    values[3],
                    values[4],
                    values[5],
                    values[6]));
            }

            return new WaypointFileParseResult(rows, rejected);
        }

        /// <summary>
        /// TLog 로그에서 추출한 임무(Mission)를 화면에만 불러온다.
        /// 기체에는 업로드하지 않는다 — 이후 Waypoint 저장 버튼으로 .waypoints 파일로 저장할 수 있다.
        /// </summary>
        public void LoadMissionFromLog(IReadOnlyList<MissionItemData> items, string logName)
        {
            // Follows the same replacement flow as the download. Home is marked as File so it
            // stays valid after reconnecting, and nothing is sent to the vehicle.
            SaveUndoStateImmediate();
            _suspendTracking = true;
            try
            {
                Waypoints.Clear();
                int newSeq = 1;
                foreach (var item in items)
                {
                    if (item.Seq == 0) // Home
                    {
                        // The flag makes the property-changed handler classify this home as File,
                        // not Vehicle.
                        _settingHomeFromFile = true;
                        try
                        {
                            _mainViewModel.HomeLatitude = item.Lat;
                            _mainViewModel.HomeLongitude = item.Lon;
                        }
                        finally
                        {
                            _settingHomeFromFile = false;
                        }
                        MarkHomeFromFile();
                    }
                    else
                    {
                        Waypoints.Add(new WaypointItem
                        {
                            Sequence = newSeq++,
                            Command = ListedCommandName(item.Command),
                            Frame = MavFrameToName(item.Frame),
                            Param1 = item.Param1,
                            Param2 = item.Param2,
                            Param3 = item.Param3,
                            Param4 = item.Param4,
                            Latitude = item.Lat,
                            Longitude = item.Lon,
                            Altitude = item.Alt
                        });
                    }
                }

                RenumberWaypoints();
                RecalculateWaypointMetrics();
                _mainViewModel.PlanStatusText =
                    $"로그 '{logName}'의 임무 {Waypoints.Count}개를 불러왔습니다. (기체에 업로드하지는 않았습니다)";
            }
            finally
            {
                _suspendTracking = false;
            }
        }

        [RelayCommand]
        private async Task SaveWaypointsToFile()
        {
            var picker = _mainViewModel.SaveWaypointFilePickerAsync;
            if (picker == null) return;

            try
            {
                // 'mission.waypoints' is the suggested file name passed to the picker.
                var stream = await picker("mission.waypoints");
                if (stream == null) return;

                // Encoding.UTF8 writes a byte-order mark. The loader's StreamReader detects and
                // skips it, so the header check still sees 'QGC WPL' first.
                using (stream)
                using (var writer = new StreamWriter(stream, Encoding.UTF8))
                {
                    await writer.WriteLineAsync("QGC WPL 110");

                    // The home row is always written as Seq 0 from GetMissionHome. It may hold the
                    // first waypoint's position, or (0, 0) when neither home nor drone position
                    // exists.
                    var (homeLat, homeLon) = GetMissionHome();
                    await writer.WriteLineAsync(string.Format(CultureInfo.InvariantCulture, "0\t1\t0\t16\t0.000000\t0.000000\t0.000000\t0.000000\t{0:F8}\t{1:F8}\t0.000000\t1", homeLat, homeLon));

                    foreach (var wp in Waypoints)
                    {
                        // Item numbers come from wp.Sequence, and fields 1 and 11 are written as 0
                        // and 1. Params get six decimals and coordinates eight, so coordinates
                        // round-trip to about a millimetre.
                        int mavCmd = CommandToMavCmd(wp.Command);
                        int mavFrame = FrameToMavFrame(wp.Frame);

                        await writer.WriteLineAsync(string.Format(CultureInfo.InvariantCulture, "{0}\t0\t{1}\t{2}\t{3:F6}\t{4:F6}\t{5:F6}\t{6:F6}\t{7:F8}\t{8:F8}\t{9:F6}\t1",
                            wp.Sequence, mavFrame, mavCmd, wp.Param1, wp.Param2, wp.Param3, wp.Param4, wp.Latitude, wp.Longitude, wp.Altitude));
                    }

                    _mainViewModel.PlanStatusText = "Waypoint 파일 저장 성공!";
                }
            }
            catch (Exception ex)
            {
                _mainViewModel.PlanStatusText = "Waypoint 저장 실패: " + ex.Message;
            }
        }

        private List<MissionItemData> BuildMissionItems()
        {
            var items = new List<MissionItemData>();
            // GetMissionHome always returns a position, so every upload has an item 0, marked as
            // the current item.
            var (homeLat, homeLon) = GetMissionHome();

            // Home
            items.Add(new MissionItemData
            {
                Seq = 0,
                Command = (ushort)MAVLink.MAV_CMD.NAV_WAYPOINT,
                Frame = (byte)MAVLink.MAV_FRAME.GLOBAL,
                Lat = homeLat,
                Lon = homeLon,
                Alt = 0,
                Current = 1,
                Autocontinue = 1
            });

            // Sequence numbers come from list position, not wp.Sequence. The params and altitude
            // are cast to float.
            ushort seq = 1;
            foreach (var wp in Waypoints)
            {
                items.Add(new MissionItemData
                {
                    Seq = seq++,
                    Command = CommandToMavCmd(wp.Command),
                    Frame = FrameToMavFrame(wp.Frame),
                    Param1 = (float)wp.Param1,
                    Param2 = (float)wp.Param2,
                    Param3 = (float)wp.Param3,
                    Param4 = (float)wp.Param4,
                    Lat = wp.Latitude,
                    Lon = wp.Longitude,
                    Alt = (float)wp.Altitude,
                    Current = 0,
                    Autocontinue = 1
                });
            }

            return items;
        }

        public static ushort CommandToMavCmd(string name)
        {
            // An empty name throws, so callers such as IsNavCommand check for empty first.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Command name is empty.", nameof(name));

            // 'CMD_<n>' names produced by MavCmdToName round-trip to n. The prefix match is
            // case-sensitive.
            if (name.StartsWith(UnknownCommandPrefix, StringComparison.Ordinal) &&
                ushort.TryParse(name.AsSpan(UnknownCommandPrefix.Length), out ushort rawCommand))
            {
                return rawCommand;
            }

            // 기존 짧은 GCS 이름과 정식 MAV_CMD 이름을 함께 수용한다.
            if (Enum.TryParse<MAVLink.MAV_CMD>("NAV_" + name, out var navCmd))
                return (ushort)navCmd;
            // The NAV_ form is tried first so that short names like 'WAYPOINT' or 'LAND' resolve
            // to their NAV_ values, while full names such as 'DO_JUMP' match exactly. Both parses
            // are case-sensitive.
            if (Enum.TryParse<MAVLink.MAV_CMD>(name, out var exactCmd))
                return (ushort)exactCmd;

            // Any name not resolved above becomes NAV_WAYPOINT instead of failing.
            return (ushort)MAVLink.MAV_CMD.NAV_WAYPOINT;
        }

        public const string UnknownCommandPrefix = "CMD_";

        /// <summary>
        /// MAV_CMD 값의 이름을 반환한다 (알 수 없는 값은 CMD_번호 형식)
        /// </summary>
        public static string MavCmdToName(ushort cmd)
        {
            // An undefined enum value formats as its number, which the int parse detects, so an
            // undefined value n gives 'CMD_n'.
            string name = ((MAVLink.MAV_CMD)cmd).ToString();
            if (int.TryParse(name, out _))
                return UnknownCommandPrefix + cmd.ToString();

            // 짧은 UI 명령명을 기존 파일 형식에 유지한다.
            if (name.StartsWith("NAV_", StringComparison.Ordinal))
                name = name.Substring("NAV_".Length);
            // NAV_WAYPOINT becomes 'WAYPOINT', matching WaypointCommands, while DO_ and CONDITION_
            // names keep their full text.
            return name;
        }

        private static byte FrameToMavFrame(string frame)
        {
            // Names are matched exactly and case-sensitively. Any other string, including
            // 'relative' or a typo, maps to the relative-altitude frame.
            return frame switch
            {
                "Absolute" => (byte)MAVLink.MAV_FRAME.GLOBAL,
                "Terrain" => (byte)MAVLink.MAV_FRAME.GLOBAL_TERRAIN_ALT,
                _ => (byte)MAVLink.MAV_FRAME.GLOBAL_RELATIVE_ALT
            };
        }

        private static string MavFrameToName(byte frame)
        {
            // The _INT variants fold into the same names, so a mission that is downloaded and then
            // uploaded is sent with the non-INT frames. Any unlisted frame number is shown as
            // Relative.
            return frame switch
            {
                (byte)MAVLink.MAV_FRAME.GLOBAL or (byte)MAVLink.MAV_FRAME.GLOBAL_INT => "Absolute",
                (byte)MAVLink.MAV_FRAME.GLOBAL_TERRAIN_ALT or (byte)MAVLink.MAV_FRAME.GLOBAL_TERRAIN_ALT_INT => "Terrain",
                _ => "Relative"
            };
        }

        public void CommitPendingUndoState()
        {
            // Flushes a debounced snapshot at once and disposes its timer, so the delayed push
            // cannot run later.
            if (_isUndoingOrRedoing) return;

            if (_pendingUndoState != null)
            {
                // Skipped when the state equals the current top entry.
                if (_undoStack.Count == 0 || !AreStatesEqual(_undoStack.Peek(), _pendingUndoState))
                {
                    _undoStack.Push(_pendingUndoState);
                    _redoStack.Clear();
                    UpdateCommandStates();
                }

                _pendingUndoState = null;
                _debounceTimer?.Dispose();
                _debounceTimer = null;
            }
        }

        public void SaveUndoStateImmediate()
        {
            if (_isUndoingOrRedoing) return;

            bool stateChanged = false;
            // A pending snapshot from before the current burst is pushed first, so that burst
            // stays its own undo step. If typing changes altitude 50 → 60 and a point is then
            // deleted, the 50 and 60 states are both pushed, and Undo returns to 60 and then to
            // 50.
            if (_pendingUndoState != null)
            {
                if (_undoStack.Count == 0 || !AreStatesEqual(_undoStack.Peek(), _pendingUndoState))
                {
                    _undoStack.Push(_pendingUndoState);
                    stateChanged = true;
                }
                _pendingUndoState = null;
                _debounceTimer?.Dispose();
                _debounceTimer = null;
            }

            // Clones, so later edits to the live items cannot alter the saved state.
            var currentState = Waypoints.Select(wp => wp.Clone()).ToList();
            if (_undoStack.Count == 0 || !AreStatesEqual(_undoStack.Peek(), currentState))
            {
                _undoStack.Push(currentState);
                stateChanged = true;
            }

            // The redo history is discarded only when something was actually recorded.
            if (stateChanged)
            {
                _redoStack.Clear();
                UpdateCommandStates();
            }
        }

        public void SaveUndoStateDebounced()
        {
            if (_isUndoingOrRedoing) return;

            // Only the first change of a burst takes a snapshot; later changes within the window
            // just restart the timer.
            if (_pendingUndoState == null)
            {
                var currentState = Waypoints.Select(wp => wp.Clone()).ToList();
                // If the current state already equals the top, nothing becomes pending, but the
                // timer is still restarted.
                if (_undoStack.Count == 0 || !AreStatesEqual(_undoStack.Peek(), currentState))
                {
                    _pendingUndoState = currentState;
                    _redoStack.Clear();
                    UpdateCommandStates();
                }
            }

            _debounceTimer?.Dispose();
            // The timer callback runs off the UI thread, so it posts the push to the UI thread,
            // where the stacks are otherwise used. Replacing the timer on each call means the push
            // comes 1000 ms after the last change of the burst.
            _debounceTimer = new Timer(_ =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (_pendingUndoState != null)
                    {
                        if (_undoStack.Count == 0 || !AreStatesEqual(_undoStack.Peek(), _pendingUndoState))
                        {
                            _undoStack.Push(_pendingUndoState);
                            UpdateCommandStates();
                        }
                        _pendingUndoState = null;
                    }
                });
            }, null, 1000, Timeout.Infinite);
        }

        [RelayCommand(CanExecute = nameof(CanUndo))]
        public void Undo()
        {
            // A pending burst is committed first, so Undo reverts that burst and not the step
            // before it.
            if (_pendingUndoState != null)
            {
                if (_undoStack.Count == 0 || !AreStatesEqual(_undoStack.Peek(), _pendingUndoState))
                {
                    _undoStack.Push(_pendingUndoState);
                }
                _pendingUndoState = null;
                _debounceTimer?.Dispose();
                _debounceTimer = null;
            }

            if (_undoStack.Count == 0) return;

            // Blocks item events and snapshot calls raised by RestoreState from being recorded.
            _isUndoingOrRedoing = true;
            try
            {
                var currentState = Waypoints.Select(wp => wp.Clone()).ToList();
                // The current state goes onto redo unless it is already on top.
                if (_redoStack.Count == 0 || !AreStatesEqual(_redoStack.Peek(), currentState))
                {
                    _redoStack.Push(currentState);
                }

                // The popped list's instances become the live items, which is why every snapshot
                // is taken as clones.
                var previousState = _undoStack.Pop();
                RestoreState(previousState);
                _mainViewModel.PlanStatusText = "실행 취소(Undo) 완료.";
            }
            finally
            {
                _isUndoingOrRedoing = false;
                // Runs in finally so that command availability reflects the stacks even if the
                // restore throws.
                UpdateCommandStates();
            }
        }

        [RelayCommand(CanExecute = nameof(CanRedo))]
        public void Redo()
        {
            if (_redoStack.Count == 0) return;

            _isUndoingOrRedoing = true;
            try
            {
                var currentState = Waypoints.Select(wp => wp.Clone()).ToList();
                // Mirrors Undo: the current state goes back onto the undo stack unless it is
                // already on top.
                if (_undoStack.Count == 0 || !AreStatesEqual(_undoStack.Peek(), currentState))
                {
                    _undoStack.Push(currentState);
                }

                var nextState = _redoStack.Pop();
                RestoreState(nextState);
                _mainViewModel.PlanStatusText = "다시 실행(Redo) 완료.";
            }
            finally
            {
                _isUndoingOrRedoing = false;
                UpdateCommandStates();
            }
        }

        private void RestoreState(List<WaypointItem> state)
        {
            // Replaces the contents rather than the collection, because Waypoints belongs to
            // MainViewModel and has no setter here.
            Waypoints.Clear();
            foreach (var wp in state)
            {
                Waypoints.Add(wp);
            }
            // Snapshots keep their saved Sequence values; renumbering and recalculating refresh
            // positional and derived fields.
            RenumberWaypoints();
            RecalculateWaypointMetrics();
        }

        private bool AreStatesEqual(List<WaypointItem> a, List<WaypointItem> b)
        {
            // Compares Sequence and the editable fields position by position, with doubles
            // compared exactly. Derived fields such as Distance are ignored, so a metrics refresh
            // alone never makes two states differ.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var itemA = a[i];
                var itemB = b[i];
                if (itemA.Sequence != itemB.Sequence ||
                    itemA.Command != itemB.Command ||
                    itemA.Param1 != itemB.Param1 ||
                    itemA.Param2 != itemB.Param2 ||
                    itemA.Param3 != itemB.Param3 ||
                    itemA.Param4 != itemB.Param4 ||
                    itemA.Altitude != itemB.Altitude ||
                    itemA.Latitude != itemB.Latitude ||
                    itemA.Longitude != itemB.Longitude ||
                    itemA.Frame != itemB.Frame)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A pending debounced snapshot makes Undo available before its timer fires.
        /// </summary>
        public bool CanUndo => _undoStack.Count > 0 || _pendingUndoState != null;
        public bool CanRedo => _redoStack.Count > 0;

        private void UpdateCommandStates()
        {
            // Posted so that the CanExecuteChanged notifications are raised on the UI thread,
            // including when this is called from the timer path.
            Dispatcher.UIThread.Post(() =>
            {
                UndoCommand.NotifyCanExecuteChanged();
                RedoCommand.NotifyCanExecuteChanged();
            });
        }
    }
}
