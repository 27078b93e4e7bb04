/*
 * Manages the part of the main view model that downloads a vehicle's parameters, reacts to link
 * connect and drop, and turns telemetry into health readouts. FetchParameters cancels any earlier
 * load, resets state on the UI thread, then tries a MAVLink FTP download and falls back to
 * one-by-one PARAM_REQUEST_LIST. A finished load goes through ApplyPostLoadSettings and
 * SyncAndActivateCardsAsync. A link drop saves board settings and clears the session.
 * UpdateHealthIndicators throttles telemetry to about once a second before updating sensor, link
 * and battery readouts. Most state changes run on the Avalonia UI thread through Dispatcher posts.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;

namespace GcsX.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
    {
        [RelayCommand]
        private void SetLanguage(string lang)
        {
            // Any value other than "ko" in any letter case, including null, switches the flag off.
            IsKoreanLanguage = string.Equals(lang, "ko", StringComparison.OrdinalIgnoreCase);
        }

        private void LogPhaseDebug(string message)
        {
            // The timestamp is taken on the calling thread, so it records when the event happened
            // even if the queued write runs later.
            string line = $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
            // 동기 File.AppendAllText는 블로킹 I/O라 호출 스레드(MAVLink 수신·예측·Dispatcher 등)를
            // 붙잡으며 파일 핸들러/AV가 끼어들면 수 초~수십 초까지 멈추는 경우가 있었다.
            // 어떤 스레드에서 호출하든 백그라운드 스레드풀에서 쓰기를 수행해 호출부를
            // 막지 않도록 한다.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => WritePhaseLine(line));
        }

        /// <summary>
        /// Runs on a thread-pool thread. The lock makes queued writes append one whole line at a
        /// time and makes the log path be created once.
        /// </summary>
        private void WritePhaseLine(string line)
        {
            try
            {
                lock (_phaseLogSync)
                {
                    // The path is chosen lazily on the first write, so one file is used per
                    // session and old files are pruned only then.
                    if (_phaseLogPath == null)
                    {
                        string logDir = Path.Combine(GetSettingsDirectory(), "logs");
                        Directory.CreateDirectory(logDir);
                        // 세션마다 새 파일. LogRotation.KeepLatest 로 최신 10개를 넘기면 자동 정리.
                        _phaseLogPath = Path.Combine(logDir, "phases_" + LogRotation.SessionTag + ".log");
                        // Keeps the newest 10 files that match phases_*.log in the logs folder.
                        LogRotation.KeepLatest(logDir, "phases_*.log", 10);
                    }
                    File.AppendAllText(_phaseLogPath, line);
                }
            }
            catch (Exception) { }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Base notification runs first, so bindings see the new IsParameterView value before
            // the selection is restored.
            base.OnPropertyChanged(e);
            if (e.PropertyName == nameof(IsParameterView))
            {
                LogPhaseDebug($"[GcsX-Debug] OnPropertyChanged(IsParameterView): value={IsParameterView}");
                // 파라미터 에디터로 복귀할 때 이전 선택/스크롤 복원 (한 번 로드된 트리가 폼에만 바인딩돼 있음)
                if (IsParameterView)
                {
                    RestoreLastSelectedNode();
                }
            }

        }

        /// <summary>
        /// The three ready flags are raised before any card sync, so cards already see the ready
        /// state while they initialize.
        /// </summary>
        private async Task SyncAndActivateCardsAsync()
        {
            IsParametersReady = true;
            IsFlightModesReady = true;
            IsFailsafeReady = true;
            var syncWatch = Stopwatch.StartNew();
            // The order of this table is the order the cards are synced.
            var steps = new (string Name, Action Sync)[]
            {
                ("FlightModes", Setup.FlightModesCard.InitializeSync),
                ("Failsafe", Setup.FailsafeCard.InitializeSync),
                ("PidTuning", Setup.PidTuningCard.InitializeSync),
                ("BatteryMonitor", Setup.BatteryMonitorCard.InitializeSync),
                ("ServoOutput", Setup.ServoOutputCard.InitializeSync),
                ("EscCalib", Setup.EscCalibCard.InitializeSync),
                ("SerialPorts", Setup.SerialPortsCard.InitializeSync),
            };
            // Each sync is awaited before the next one starts, so card initializers never
            // interleave on the UI thread. Each step's time and the running total are logged.
            foreach (var (name, sync) in steps)
            {
                long before = syncWatch.ElapsedMilliseconds;
                await Dispatcher.UIThread.InvokeAsync(sync, DispatcherPriority.Normal);
                LogPhaseDebug($"[GcsX-Debug] [CardSync] {name}: {syncWatch.ElapsedMilliseconds - before} ms (누적 {syncWatch.ElapsedMilliseconds} ms)");
            }
            syncWatch.Stop();
            LogPhaseDebug($"[GcsX-Debug] [CardSync] 전체 카드 동기화 {syncWatch.ElapsedMilliseconds} ms");
            // Runs only after every card has finished its sync, so the connection notice and the
            // restored selection see fully initialized cards.
            Setup.NotifyConnectionChanged();
            RestoreLastSelectedNode();
        }

        /// <summary>
        /// Runs once per completed load, with the count of parameters received. The saved scroll
        /// target is consumed once and then cleared, so a later load does not jump back to it.
        /// </summary>
        private async void ApplyPostLoadSettings(int count)
        {
            LogPhaseDebug($"[GcsX-Debug] [Phase 2: Connected & Params Loaded] count={count}, ParameterTree Count={ParameterTree?.Count ?? 0}, _targetSelectedParamName={_targetSelectedParamName}");

            // 목표 스크롤 위치 복원
            if (_targetScrollPercent.HasValue)
            {
                RequestScrollToPercent?.Invoke(_targetScrollPercent.Value);
                _targetScrollPercent = null;
            }

            await SyncAndActivateCardsAsync();

            // 카드 동기화가 끝나면 보관해 둔 확장 경로 해제
            _loadedExpandedPaths = null;

            // 드론 ID 업데이트
            UpdateDroneId();

            Setup.Compass1.NotifyPropertiesChanged();
            Setup.Compass2.NotifyPropertiesChanged();
            Setup.Compass3.NotifyPropertiesChanged();

            // If the left panel is not pinned, the workspace collapses one second after loading,
            // which gives the user a brief look at the result.
            if (!IsLeftPanelPinned)
            {
                await Task.Delay(1000);
                IsWorkspaceExpanded = false;
            }
        }

        /// <summary>
        /// A DroneId value within 0.00001 of a whole number shows as an integer, for example
        /// 12.0000001 gives "12". Otherwise up to four decimals are kept, for example 12.5 gives
        /// "12.5". If R_DRONE_ID is missing, DroneId is left unchanged.
        /// </summary>
        private void UpdateDroneId()
        {
            // R_DRONE_ID 파라미터 값 직접 조회
            if (_parameters.TryGetValue("R_DRONE_ID", out float droneIdVal))
            {
                DroneId = Math.Abs(droneIdVal - Math.Round(droneIdVal)) < 0.00001f
                    ? ((long)Math.Round(droneIdVal)).ToString()
                    : droneIdVal.ToString("0.####");
            }

            // Runs whether or not R_DRONE_ID exists.
            UpdateDroneConfigFromParameters();
        }
    
        private void UpdateLoadElapsedText()
        {
            TimeSpan elapsed = _paramLoadStopwatch.Elapsed;
            // The format is minutes:seconds.tenths. For example, 75,340 ms gives TotalMinutes 1.25
            // (printed as 01), Seconds 15 and 340/100 = 3, so the text is "01:15.3".
            LoadElapsedText = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}.{elapsed.Milliseconds / 100}";
        }
    
        private void StartParamLoadTimer()
        {
            // Restart resets the stopwatch to zero, so each load is timed from its own request.
            _paramLoadStopwatch.Restart();
            LoadElapsedText = "00:00.0";
            _paramLoadElapsedTimer?.Start();
        }
    
        public void StopParamLoadTimer()
        {
            _paramLoadElapsedTimer?.Stop();
            // The text is only refreshed while the stopwatch runs, so calling this again keeps the
            // final time shown.
            if (_paramLoadStopwatch.IsRunning)
            {
                _paramLoadStopwatch.Stop();
                UpdateLoadElapsedText();
            }
        }
    
        [RelayCommand]
        private void FetchParameters()
        {
            // Does nothing while disconnected. Both the command and the connect watchdog depend on
            // this guard.
            if (!IsConnected)
                return;

            // 진행 중이던 파라미터 로드/다운로드가 있다면 즉시 중단하고 상태(싸이클) 리셋
            try
            {
                // Cancelling the previous token makes every pending callback of an earlier fetch
                // see cancellation and drop its result. Errors from an already disposed source are
                // ignored.
                _parameterFetchCts?.Cancel();
                _parameterFetchCts?.Dispose();
            }
            catch { }
            _parameterFetchCts = new System.Threading.CancellationTokenSource();
            // Every closure below captures this token instead of reading the field, so a newer
            // fetch cannot be mixed up with this one.
            var token = _parameterFetchCts.Token;

            Dispatcher.UIThread.Post(() =>
            {
                // If another fetch has started by the time this post runs, this reset is skipped,
                // because that fetch does its own reset.
                if (token.IsCancellationRequested) return;

                // 처리 전, 기존 보드의 상세 설정(스크롤 및 노드) 저장 백업
                if (!string.IsNullOrEmpty(_currentBoardId))
                {
                    double scrollPercent = QueryScrollPercent?.Invoke() ?? 0.0;
                    SaveCurrentBoardSettings(scrollPercent);
                }

                // 초기화
                _parameters.Clear();
                ParameterTree = new ObservableCollection<ParameterTreeNodeViewModel>();

                // 로딩 진행률 및 경과 타이머 초기화
                LoadProgress = 0;
                ProgressText = "Requesting parameter list...";
                StartParamLoadTimer();

                SelectedNode = null;
                _isInitialParamLoadComplete = false;
                // Stops the idle timer and clears gap-fill counters and the received-index set, so
                // one-by-one tracking starts from zero for the new list.
                _paramLoadIdleTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _receivedParamIndices.Clear();
                _paramListResendCount = 0;
                _paramGapRoundCount = 0;
                _paramGapCursor = 0;
                _paramGapFillActive = false;
                _loadedExpandedPaths = null;
                _targetScrollPercent = null;
                _currentBoardId = null;
                HasFileValues = false;

                IsFlightModesReady = false;
                IsFailsafeReady = false;
                IsParametersReady = false;

                // The FTP bar is only shown when FTP is enabled.
                IsFtpProgressVisible = UseMavLinkFtp;
                FtpDownloadProgress = 0;
                FtpProgressText = UseMavLinkFtp ? "Requesting file download..." : "";
            });
            // The FTP path runs off the UI thread because the download is awaited. Passing the
            // token to Task.Run means a fetch cancelled before the task starts never runs it.
            if (UseMavLinkFtp)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (token.IsCancellationRequested) return;
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (token.IsCancellationRequested) return;
                            ProgressText = "Downloading parameters via MAVLink FTP...";
                        });

                        // A null or empty result is treated like a failure and falls through to
                        // the one-by-one fallback below.
                        Dictionary<string, float> paramsDict = await _mavLinkService.FetchParametersViaFtpAsync(token);

                        if (token.IsCancellationRequested) return;

                        if (paramsDict != null && paramsDict.Count > 0)
                        {
                            // UI 스레드에서 파라미터 반영 및 트리 재구성 일괄 처리
                            Dispatcher.UIThread.Post(() =>
                            {
                                if (token.IsCancellationRequested) return;

                                Stopwatch uiWatch = Stopwatch.StartNew();
                                ProgressText = "Unpacking and populating...";
                                foreach (var kv in paramsDict)
                                {
                                    _parameters[kv.Key] = kv.Value;
                                    ApplyParameterUpdates(kv.Key, kv.Value);
                                }

                                ProgressText = "Rebuilding tree...";
                                RebuildTree();
                                // The load is marked complete before ApplyPostLoadSettings runs,
                                // so code triggered by the post-load steps already sees the load
                                // as finished.
                                _isInitialParamLoadComplete = true;
                                ApplyPostLoadSettings(paramsDict.Count);
                                Setup.NotifyFrameProperties();

                                uiWatch.Stop();

                                // 로딩 완료 시 프로그래스바를 100%로 갱신하고 타이머 즉시 중지
                                StopParamLoadTimer();
                                LoadProgress = 1.0;
                                ProgressText = $"Loaded {paramsDict.Count} parameters (UI: {uiWatch.ElapsedMilliseconds}ms)";
                                FtpDownloadProgress = 1.0;
                                FtpProgressText = "Binary data download complete (100%)";
                            });
                            // Returns only on success. An exception and an empty result both
                            // continue to the fallback.
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors caused by cancelling this fetch are not reported, since a newer
                        // fetch owns the status.
                        if (token.IsCancellationRequested) return;
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (token.IsCancellationRequested) return;
                            StatusText = "Connected (FTP error: " + ex.Message + ")";
                        });
                    }

                    // FTP로 가져오지 못한 경우 기존 하나씩 패킷 요청(폴백) 전환
                    if (token.IsCancellationRequested) return;

                    LogPhaseDebug("[GcsX-Debug] [FTP-PARAM] FTP 결과 없음 → PARAM_REQUEST_LIST(하나씩) 폴백 시작");
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (token.IsCancellationRequested) return;
                        IsFtpProgressVisible = false;
                        ProgressText = "MAVFTP unavailable - requesting parameters one by one...";
                    });
                    // Called from the background task. On this path, progress is driven by the
                    // parameter messages that arrive.
                    _mavLinkService.RequestParameterList();
                }, token);
                return;
            }

            // UseMavLinkFtp 비활성화 시 기존 프로토콜로 정상 폴백
            _mavLinkService.RequestParameterList();
        }
    
        /// <summary>
        /// The intentional-drop flag is read on the thread that raised the event, before posting,
        /// so it reflects the service state at the moment of the drop.
        /// </summary>
        private void OnConnectionStateChanged(bool connected)
        {
            // 의도적 단절(재생 모드 전환 등)은 LinkLost 판정 보류를 방지하기 위해 캡처
            bool intentionalDrop = !connected && _mavLinkService.LastDisconnectIntentional;
            Dispatcher.UIThread.Post(() =>
            {
                // The flag is set only around the IsConnected assignment and then reset at once.
                // Only code run during that assignment can see it set.
                _dropWasIntentional = intentionalDrop;
                IsConnected = connected;
                _dropWasIntentional = false;
                NotifyCanConnectChanged();
                // 연결이 끊기면 조이스틱 강제 정지
                if (!connected)
                {
                    // The joystick is disabled on every drop, even while firmware flashing, which
                    // returns right after.
                    Joystick.ForceDisable();
                }
                // 펌웨어 업로드 프로세스 격리: 원본 연결이 끊겨도 부트로더 통신을 위해 초기화하지 않음
                if (Firmware.IsFlashing)
                    return;

                if (connected)
                {
                    _userDisconnectRequested = false;
                    StopLinkLostReminder();
                    StatusText = "Connected";
                    RecordSuccessfulNetworkConnection();
                    MavLinkMessages.Clear();
                    ClearGpsHardwareInfo();
                    IsWorkspaceExpanded = true;
                    // 새 연결 세션 시작: 링크-오너 래치 해제
                    _paramsRequestedOnDetection = false;
                    _latchedSysId = null;
                    // 3초 안에 파라미터 요청이 없었다면 직접 요청
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(3000);
                        if (IsConnected && !_paramsRequestedOnDetection)
                        {
                            _paramsRequestedOnDetection = true;
                            FetchParameters();
                        }
                    });
                }
                else
                {
                    // 변경사항 보존 자동 저장: 보드 세션 초기화 전에 반드시 파일로 백업
                    if (!string.IsNullOrEmpty(_currentBoardId))
                    {
                        // The save must come before _currentBoardId and the tree are cleared
                        // below.
                        double scrollPercent = QueryScrollPercent?.Invoke() ?? 0.0;
                        SaveCurrentBoardSettings(scrollPercent);
                    }
                    IsLeftPanelExpanded = true;
                    StatusText = "Disconnected";
                    ParameterTree = new ObservableCollection<ParameterTreeNodeViewModel>();
                    _parameters.Clear();
                    Setup.NotifyFrameProperties();
                    LoadProgress = 0;
                    ProgressText = "";
                    StopParamLoadTimer();
                    LoadElapsedText = "00:00.0";
                    SelectedNode = null;
                    _loadedExpandedPaths = null;
                    _targetScrollPercent = null;
                    _targetSelectedParamName = null;
                    _currentBoardId = null;
                    DroneId = "N/A";
                    HomeLatitude = 0;
                    HomeLongitude = 0;
                    _currentAirspaceZoneIds.Clear();
                    AirspaceBreachText = null;
                    _lastTtsFlightMode = null;
                    _lastTtsArmed = null;
                    ResetVehicleAlarmState();
                    // DateTime.MinValue makes the next EKF or vibration warning eligible right
                    // away.
                    _lastEkfWarningTime = DateTime.MinValue;
                    _lastVibeWarningTime = DateTime.MinValue;
                    _lastVehicleType = 0;
                    HasFileValues = false;
                    IsFlightModesReady = false;
                    IsFailsafeReady = false;
                    IsParametersReady = false;
                    IsFtpProgressVisible = false;
                    FtpDownloadProgress = 0;
                    FtpProgressText = "";
                }
            });
        }
    
        /// <summary>
        /// Called from the service's thread. Progress is a 0 to 1 fraction, so 0.37 shows as "37%".
        /// Updates that arrive after FTP was turned off are ignored.
        /// </summary>
        private void OnFtpDownloadProgressChanged(float progress)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (UseMavLinkFtp)
                {
                    FtpDownloadProgress = progress;
                    FtpProgressText = $"Downloading binary data: {progress:P0}";
                }
            });
        }

        /// <summary>
        /// Timers are stopped and every service and replay handler this class attached is detached,
        /// so those sources stop calling into this instance. Closing replay comes last, after its
        /// handlers are gone.
        /// </summary>
        public void Dispose()
        {
            StopControlPipe();
            PropertyChanged -= OnPortPollingConditionChanged;
            _portRefreshTimer?.Stop();
            _telemetryUpdateTimer?.Stop();
            _sysMonitorTimer?.Stop();
            _searchDebounceTimer?.Stop();
            _gridSearchDebounceTimer?.Stop();
            _paramLoadElapsedTimer?.Stop();
            if (_mavLinkService != null)
            {
                _mavLinkService.ConnectionStateChanged -= OnConnectionStateChanged;
                _mavLinkService.ParameterReceived -= OnParameterReceived;
                _mavLinkService.ParameterSetFailed -= OnParameterSetFailed;
                _mavLinkService.FtpDownloadProgressChanged -= OnFtpDownloadProgressChanged;
                _mavLinkService.MavlinkSystemDetected -= OnMavlinkSystemDetected;
                _mavLinkService.TelemetryReceived -= OnTelemetryReceived;
                _mavLinkService.PacketReceived -= OnMavLinkPacketReceived;
            }
            if (AiAgent != null) AiAgent.PropertyChanged -= OnAiAgentPropertyChanged;
            if (Replay != null)
            {
                Replay.StateReset -= OnReplayStateReset;
                Replay.ActiveChanged -= OnReplayActiveChanged;
                Replay.CloseCommand.Execute(null);
            }
        }

        public void TriggerSelectWaypoint(WaypointItem wp)
        {
            RequestSelectWaypoint?.Invoke(wp);
        }

        [RelayCommand]
        private async Task ShowMavlinkInspector()
        {
            // The delegate is supplied by the view. While it is unset the command does nothing.
            if (OpenMavlinkInspectorWindowAsync != null)
                await OpenMavlinkInspectorWindowAsync();
        }

        [RelayCommand]
        private void ToggleTlogRecording()
        {
            // Acts as a toggle. It stops and reports if recording, or starts a new file if idle.
            var recorder = _mavLinkService.Tlog;
            if (recorder.IsRecording)
            {
                // The path and counters are read before Stop is called, so the status message
                // describes the recording being closed.
                string path = recorder.CurrentPath ?? "";
                long packets = recorder.PacketsWritten;
                long bytes = recorder.BytesWritten;
                int segments = recorder.SegmentIndex;
                // With more than one segment, the note names the current file and the segment
                // count.
                string segmentNote = segments > 1 ? $"{Path.GetFileName(path)} 외 {segments}개 파일" : Path.GetFileName(path);
                recorder.Stop();
                StatusText = $"Telemetry log saved: {segmentNote} ({packets:N0} packets, {bytes / 1024.0 / 1024.0:F1} MB)";
                LogCustomMavLinkMessage($"[TLOG] 기록 종료: {path} (세그먼트 {segments}개)", SeverityLevel.Info);
            }
            else
            {
                // A recording can only start while connected. Stopping is allowed at any time.
                if (!IsConnected)
                {
                    StatusText = "Not connected — nothing to record.";
                    return;
                }
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GcsX", "tlogs");
                // The file name uses local time to the second, for example
                // 2024-05-01_14-03-22.tlog.
                string name = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.tlog";
                string filePath = Path.Combine(dir, name);
                try
                {
                    _mavLinkService.Tlog.Start(filePath);
                    StatusText = "Recording telemetry log: " + name;
                    LogCustomMavLinkMessage("[TLOG] 기록 시작: " + filePath, SeverityLevel.Info);
                }
                catch (Exception ex)
                {
                    StatusText = "Failed to start telemetry log: " + ex.Message;
                }
            }
            // Both properties are computed from the recorder, not stored, so their change must be
            // raised by hand after each toggle.
            OnPropertyChanged(nameof(IsTlogRecording));
            OnPropertyChanged(nameof(TlogButtonText));
        }

        /// <summary>T-Log 기록 중 여부 (UI 바인딩용)</summary>
        public bool IsTlogRecording => _mavLinkService.Tlog.IsRecording;
        /// <summary>
        /// Shows a stop glyph while recording and a record glyph while idle.
        /// </summary>
        public string TlogButtonText => IsTlogRecording ? "■ REC" : "● REC";

        /// <summary>
        /// May be raised off the UI thread, so the status, log entry and button state are updated
        /// through a post.
        /// </summary>
        private void OnTlogRecordingFailed(string message)
        {
            Dispatcher.UIThread.Post(() =>
            {
                StatusText = message;
                LogCustomMavLinkMessage("[TLOG] " + message, SeverityLevel.Error);
                OnPropertyChanged(nameof(IsTlogRecording));
                OnPropertyChanged(nameof(TlogButtonText));
            });
        }

        /// <summary>
        /// These delegates are set by the view so the view model can open pickers and dialogs
        /// without UI types. They stay null until the view assigns them.
        /// </summary>
        public Func<Task<System.IO.Stream>> OpenFilePickerAsync { get; set; }
        public Func<string, Task<System.IO.Stream>> SaveFilePickerAsync { get; set; }
        public Func<Task<System.IO.Stream>> OpenWaypointFilePickerAsync { get; set; }
        public Func<string, Task<System.IO.Stream>> SaveWaypointFilePickerAsync { get; set; }
        public Func<Task<string>> OpenApjPickerAsync { get; set; }
        public Func<string, string, string, Task<bool>> ShowConfirmAsync { get; set; }
        public Func<string, string, Task<string>> ShowTextInputDialogAsync { get; set; }
        public Func<Task> OpenLogDownloaderWindowAsync { get; set; }
        public Func<Task> OpenMavlinkInspectorWindowAsync { get; set; }
        public Func<string, Task> OpenLogAnalysisWindowAsync { get; set; }
        public Func<Task<string>> RequestOpenLogFilePickerAsync { get; set; }

        public Func<Task<string>> RequestMapCaptureBase64 { get; set; }

        public Func<string> QueryMapViewportBounds { get; set; }

        /// <summary>
        /// Raised with a percentage to restore. QueryScrollPercent is read with a 0.0 fallback when
        /// the view has not supplied it.
        /// </summary>
        public event Action<double> RequestScrollToPercent;
        public Func<double> QueryScrollPercent { get; set; }

        public event Action RequestMapZoomIn;

        public event Action RequestMapZoomOut;
        public event Action<int> RequestMapZoomTo;

        public event Action<double, double, int?> RequestMapCenterOn;

        public event Action RequestMapCenterOnDrone;

        public event Action<string> RequestMapSetLayer;

        public event Action<string> RequestMapSetProvider;

        public event Action<WaypointItem> RequestSelectWaypoint;

        /// <summary>
        /// Each Trigger method raises its matching request event. Nothing happens if the map view
        /// has not subscribed.
        /// </summary>
        public void TriggerMapZoomIn() => RequestMapZoomIn?.Invoke();

        public void TriggerMapZoomOut() => RequestMapZoomOut?.Invoke();
        public void TriggerMapZoomTo(int zoomLevel) => RequestMapZoomTo?.Invoke(zoomLevel);

        public void TriggerMapCenterOn(double lat, double lon, int? zoom = null) => RequestMapCenterOn?.Invoke(lat, lon, zoom);

        public void TriggerMapCenterOnDrone() => RequestMapCenterOnDrone?.Invoke();

        public void TriggerMapSetLayer(string layerName) => RequestMapSetLayer?.Invoke(layerName);

        public void TriggerMapSetProvider(string providerName) => RequestMapSetProvider?.Invoke(providerName);

        /// <summary>맵 뷰만 이동(비행 명령 아님) — Flight Data 뷰 복귀 후 적용됨.</summary>
        public event Action<double, double> RequestCenterOnLocation;

        public void AddFavorite(double lat, double lon)
        {
            // The name is built from the coordinates to four decimals, for example 37.5665,
            // 126.9780. Each add or remove saves the config at once.
            Favorites.Add(new FavoriteLocation { Name = $"⭐ {lat:F4}, {lon:F4}", Latitude = lat, Longitude = lon });
            SaveAppConfig();
        }

        public void RemoveFavorite(FavoriteLocation favorite)
        {
            if (favorite == null) return;
            Favorites.Remove(favorite);
            // Clears the selection only if the removed item is the selected one, so no binding
            // points at a deleted entry.
            if (ReferenceEquals(SelectedFavorite, favorite))
                SelectedFavorite = null;
            SaveAppConfig();
        }

        /// <summary>
        /// Replaces the list without saving. Null input leaves it empty and null entries are
        /// skipped.
        /// </summary>
        public void LoadFavorites(IEnumerable<FavoriteLocation> saved)
        {
            Favorites.Clear();
            if (saved == null) return;
            foreach (var f in saved)
                if (f != null) Favorites.Add(f);
        }

        /// <summary>
        /// The time since the last accepted update is measured in UTC seconds. Calls less than 1 s
        /// apart are dropped, so at 10 Hz about one sample in ten is used.
        /// </summary>
        private void UpdateHealthIndicators(TelemetryData t)
        {
            var now = DateTime.UtcNow;
            double dt = (now - _lastHealthUpdateUtc).TotalSeconds;
            // EMA 갱신은 ~1초 간격으로만 — 텔레메트리가 5~10Hz로 들어와도
            // 추정값이 노이즈에 떨리지 않게 한다.
            if (dt < 1.0)
                return;
            // The time is stamped before clamping, so the next interval is measured from now
            // whatever dt becomes.
            _lastHealthUpdateUtc = now;
            // 통신 공백 이후 첫 갱신이 과도하게 커지지 않도록 dt를 엄격히 클램핑한다.
            if (dt > CurrentEmaTauSeconds)
                dt = CurrentEmaTauSeconds;

            UpdateSensorHealth(t);
            UpdateLinkQuality(t);
            UpdateBatteryEndurance(t, dt);
        }

        private void ResetHealthIndicators()
        {
            // MinValue makes the first update after a reset pass the 1 s check at once.
            _lastHealthUpdateUtc = DateTime.MinValue;
            _hasSensorMasks = false;
            _lastSensorsPresent = 0;
            _lastSensorsEnabled = 0;
            _lastSensorsHealth = 0;
            _lastPreArmHealthy = false;

            HasSysStatus = false;
            SensorHealthItems.Clear();
            ClearPreArmMessages();

            HasLinkQuality = false;
            LinkQualityText = "—";
            LinkQualityStateText = "—";
            LinkQualityColor = HealthUnknownColor;
            LinkQualityDetail = "텔레메트리 링크 정보 없음";

            _hasCurrentEma = false;
            _currentEmaAmps = 0;
            _returnHomeMarginSec = null;
            HasBatteryEndurance = false;

            HasEkfStatus = false;
            EkfStatusText = "—";
            EkfStatusColor = HealthUnknownColor;

            HasVibration = false;
            VibrationStatusText = "—";
            VibrationStatusColor = HealthUnknownColor;
        }

        private void UpdateSensorHealth(TelemetryData t)
        {
            // Does nothing until a SYS_STATUS has arrived, and keeps the last readout if later
            // samples lack one.
            if (!t.HasSysStatus)
                return;
            if (!HasSysStatus) HasSysStatus = true;

            // The load value is only reassigned when it moves by 0.5 or more, which cuts needless
            // change notifications.
            if (Math.Abs(t.SystemLoadPct - SystemLoadPct) >= 0.5) SystemLoadPct = t.SystemLoadPct;

            uint present = t.SensorsPresent;
            uint enabled = t.SensorsEnabled;
            uint healthy = t.SensorsHealth;
            // Identical masks skip all work. Most samples end here.
            if (_hasSensorMasks && present == _lastSensorsPresent && enabled == _lastSensorsEnabled && healthy == _lastSensorsHealth)
                return;

            bool presentChanged = !_hasSensorMasks || present != _lastSensorsPresent;
            _hasSensorMasks = true;
            _lastSensorsPresent = present;
            _lastSensorsEnabled = enabled;
            _lastSensorsHealth = healthy;

            // The row list is rebuilt only when the present mask changes. Changes to only the
            // enabled or healthy bits update the existing rows.
            if (presentChanged)
            {
                // 비트 라벨 구성이 바뀔 때만 컬렉션 재구성 (판정값만 바뀌는 주기적 갱신은 Update로 처리)
                SensorHealthItems.Clear();
                foreach (var (bit, label) in SensorBitLabels)
                {
                    if ((present & bit) != 0)
                        SensorHealthItems.Add(new SensorHealthItem(bit, label));
                }
            }

            int failing = 0;
            foreach (var item in SensorHealthItems)
            {
                bool isEnabled = (enabled & item.Bit) != 0;
                bool isHealthy = (healthy & item.Bit) != 0;
                item.Update(isEnabled, isHealthy);
                // A sensor counts as failing only if it is enabled and unhealthy. The pre-arm bit
                // is excluded because it has its own status below.
                if (isEnabled && !isHealthy && item.Bit != PreArmCheckBit) failing++;
            }

            // PREARM_CHECK 비트는 FC의 사전 비행 점검 종합 판정을 그대로 따른다 — 이 비트가
            // 실패면 FC가 Arm을 거부하므로 빨간색으로 명확히 표기하고, 통과로 복귀하면 캡처된
            // 구체 사유를 비운다.
            bool preArmPresent = (present & PreArmCheckBit) != 0;
            bool preArmHealthy = (healthy & PreArmCheckBit) != 0;
            if (preArmPresent)
            {
                if (!preArmHealthy)
                {
                    PreArmStatusText = "실패";
                    PreArmStatusColor = HealthBadColor;
                }
                else
                {
                    PreArmStatusText = "통과";
                    PreArmStatusColor = HealthGoodColor;
                }
                // The captured pre-arm reasons are cleared only on the change from failing to
                // passing, not on every passing sample.
                if (preArmHealthy && !_lastPreArmHealthy)
                    ClearPreArmMessages();
                _lastPreArmHealthy = preArmHealthy;
            }
            else if (failing > 0)
            {
                PreArmStatusText = "점검 필요";
                PreArmStatusColor = HealthWarnColor;
            }
            else
            {
                PreArmStatusText = "이상 없음";
                PreArmStatusColor = HealthGoodColor;
            }

            if (failing > 0)
            {
                // The summary counts failing rows. Otherwise it counts all present rows as normal,
                // for example "5개 정상".
                SensorHealthSummary = $"{failing}개 불량";
                SensorHealthSummaryColor = HealthBadColor;
            }
            else
            {
                SensorHealthSummary = $"{SensorHealthItems.Count}개 정상";
                SensorHealthSummaryColor = HealthGoodColor;
            }
        }

        /// <summary>
        /// 비행 전 점검 메시지(STATUSTEXT의 "PreArm:" / "Arm:" 접두)를 붙잡아 목록 맨 앞에 누적한다 —
        /// 이미 목록에 있는 같은 메시지는 새로 추가하지 않고 반복 횟수만 갱신하며, 최근 20개까지 유지한다.
        /// </summary>
        public void TryCapturePreArmMessage(string text, byte severity)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            // The prefix check ignores case, but duplicate matching below is exact and
            // case-sensitive on the trimmed text.
            string body = text.Trim();
            // 비행 전(사전 비행) 점검 메시지만 — 일반 STATUSTEXT(부팅/하이레이트/RC 보고 등) 제외.
            if (!body.StartsWith("PreArm:", StringComparison.OrdinalIgnoreCase)
                && !body.StartsWith("Arm:", StringComparison.OrdinalIgnoreCase))
                return;
            // 기존 목록과 비교해 중복은 반복 횟수만 갱신하고 새로 추가하지 않는다
            foreach (var existing in PreArmMessages)
            {
                if (string.Equals(existing.Text, body, StringComparison.Ordinal))
                {
                    existing.NoteRepeat();
                    return;
                }
            }
            // The newest message goes to the front and the oldest is dropped past 20, so the list
            // never holds more than 20 entries.
            PreArmMessages.Insert(0, new PreArmMessage(body, severity));
            while (PreArmMessages.Count > 20)
                PreArmMessages.RemoveAt(PreArmMessages.Count - 1);
            HasPreArmMessages = true;
        }

        public void ClearPreArmMessages()
        {
            if (PreArmMessages.Count > 0)
                PreArmMessages.Clear();
            HasPreArmMessages = false;
        }

        private void UpdateLinkQuality(TelemetryData t)
        {
            // 라디오 정보가 있으면 SiK 기준(SNR = RSSI - Noise)으로,
            // 없으면 SYS_STATUS 패킷 손실률로 대체 표시한다.
            string newText, newState;
            string newColor;
            string detail;
            // A value of 255 in a RSSI or noise field is treated as no reading. Radio data is used
            // only if both local values are real.
            if (t.HasRadioStatus && t.RadioRssi != 255 && t.RadioNoise != 255)
            {
                int snr = t.RadioRssi - t.RadioNoise;
                int worstSnr = snr;
                // The worse of the local and remote SNR is used, and the remote pair only if both
                // of its values are real. For example, local 120-95 = 25 and remote 110-97 = 13
                // give 13, which falls in the warning band.
                if (t.RadioRemRssi != 255 && t.RadioRemNoise != 255)
                    worstSnr = Math.Min(worstSnr, t.RadioRemRssi - t.RadioRemNoise);
                if (worstSnr < 20)
                {
                    newState = worstSnr < 10 ? "불량" : "주의";
                    newColor = worstSnr < 10 ? HealthBadColor : HealthWarnColor;
                }
                else
                {
                    newState = "양호";
                    newColor = HealthGoodColor;
                }
                // A low free transmit buffer can lower a good state to a warning. It never changes
                // a warning or bad state.
                if (t.RadioTxBuf < RadioTxBufWarnPct && newColor == HealthGoodColor)
                {
                    newState = "주의";
                    newColor = HealthWarnColor;
                }
                newText = $"SNR {worstSnr} dB";
                detail = $"지상국 RSSI {t.RadioRssi} / 노이즈 {t.RadioNoise} (SNR {snr} dB)\n" +
                         $"기체 RSSI {t.RadioRemRssi} / 노이즈 {t.RadioRemNoise}\n" +
                         $"송신 버퍼 여유 {t.RadioTxBuf}%  ·  수신 오류 {t.RadioRxErrors}  ·  정정 {t.RadioFixed}\n" +
                         $"패킷 손실 {t.DropRateCommPct:0.0}%  ·  통신 오류 {t.ErrorsComm}\n" +
                         "SiK 기준: SNR 20 dB 이상 양호, 10~20 주의, 10 미만 불량.";
            }
            else if (t.HasSysStatus)
            {
                double drop = t.DropRateCommPct;
                // Packet loss below 1% is good, below 5% is a warning and 5% or more is bad. For
                // example, 3.2% gives a warning.
                if (drop < 1.0)
                {
                    newState = "양호";
                    newColor = HealthGoodColor;
                }
                else if (drop < 5.0)
                {
                    newState = "주의";
                    newColor = HealthWarnColor;
                }
                else
                {
                    newState = "불량";
                    newColor = HealthBadColor;
                }
                newText = $"손실 {drop:0.0}%";
                detail = $"패킷 손실률 {drop:0.00}%  ·  통신 오류 {t.ErrorsComm}\n" +
                         "텔레메트리 라디오(RADIO_STATUS)가 없어 SYS_STATUS 통계로만 판단합니다.";
            }
            else
            {
                // Without radio or SYS_STATUS data the panel is hidden, and the last text is kept
                // for when it returns.
                if (HasLinkQuality) HasLinkQuality = false;
                return;
            }

            // Each property is only assigned when its value changes, so change notifications fire
            // only on real changes.
            if (!HasLinkQuality) HasLinkQuality = true;
            if (LinkQualityText != newText) LinkQualityText = newText;
            if (LinkQualityStateText != newState) LinkQualityStateText = newState;
            if (LinkQualityColor != newColor) LinkQualityColor = newColor;
            if (LinkQualityDetail != detail) LinkQualityDetail = detail;
        }
    }
}
