/*
 * Runs the compass calibration card: it starts and cancels board-side magnetometer calibration
 * over MAVLink and turns progress and report messages into per-compass UI state on three fixed
 * CompassSetupItem slots. A run goes StartCompassCal, then HandleMagCalProgress and
 * HandleMagCalReport, then either the completion branch or FailCompassCal. All of these share the
 * running flag, the run generation counter, the watchdog timer, the completion tracker and the IMU
 * stream request flag. Each progress report re-arms the watchdog, so silence for the timeout fails
 * the run. The IMU streams are raised at start and lowered on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MAVLink;
using Avalonia.Threading;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;

namespace GcsX.ViewModels
{
    public partial class CompassCardViewModel : CardViewModelBase
    {
        /// <summary>
        /// The three slots are fixed; board compass ids 0, 1 and 2 map to these in order, while
        /// HandleMagSample uses 1, 2 and 3.
        /// </summary>
        public CompassSetupItem Compass1 { get; }
        public CompassSetupItem Compass2 { get; }
        public CompassSetupItem Compass3 { get; }

        /// <summary>
        /// Generated observable properties; IsCompassCalRunning gates every incoming message
        /// handler, so anything arriving while it is false is dropped.
        /// </summary>
        [ObservableProperty] private bool _isCompassCalRunning;
        [ObservableProperty] private bool _compassCalDone;
        [ObservableProperty] private string _compassCalStatus = "준비됨. '시작'을 눌러 진행하세요.";
        /// <summary>
        /// Set only when the tracker reports at least one saved compass, which lets the view offer
        /// the reboot command.
        /// </summary>
        [ObservableProperty] private bool _compassCalRebootRequired;

        // 진행 보고가 이 시간 동안 없으면 실행 중 UI에서 빠져나온다.
        // 보드 재부팅·연결 끊김 등으로 MAG_CAL_REPORT가 영영 오지 않는 경우 UI가 막히지 않도록 한다.
        private const int CompassCalNoProgressTimeoutSeconds = 45;
        /// <summary>
        /// Created lazily on first arm and reused across runs, so only one countdown exists per
        /// view model.
        /// </summary>
        private DispatcherTimer? _compassWatchdog;
        private void ArmCompassWatchdog()
        {
            // Stop before Start makes re-arming while it is already ticking restart the full
            // interval instead of keeping the old deadline.
            _compassWatchdog ??= CreateCompassWatchdog();
            _compassWatchdog.Stop();
            _compassWatchdog.Start();   // Start()는 카운트다운을 처음부터 다시 시작한다 = 진행 보고마다 연장
        }

        private DispatcherTimer CreateCompassWatchdog()
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(CompassCalNoProgressTimeoutSeconds) };
            // The tick acts once and stops itself. A run that already ended through the report or
            // cancel path is left alone by the IsCompassCalRunning check.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (!IsCompassCalRunning) return; // 이미 정상 종료됨
                FailCompassCal($"기체 진행 상황이 {CompassCalNoProgressTimeoutSeconds}초 동안 보고되지 않았습니다. "
                             + "연결 상태를 확인하고 다시 시도하세요.");
            };
            return timer;
        }

        /// <summary>
        /// Safe to call before the timer exists because of the null-conditional.
        /// </summary>
        private void StopCompassWatchdog() => _compassWatchdog?.Stop();

        // 지자기 값이 실린 IMU 메시지(RAW_IMU·SCALED_IMU2·SCALED_IMU3)의 요청 주기(us). 약 20 Hz.
        private const float MagSampleIntervalUs = 50000f;
        /// <summary>
        /// Remembers whether a stream-on request was sent, so a stop request is only sent when
        /// there is something to undo.
        /// </summary>
        private bool _magStreamsRequested;
        /// <summary>
        /// Run generation: each start or cancel increments it, and StartCompassCal compares its
        /// captured value after the await to discard a stale ACK.
        /// </summary>
        private int _compassCalRun;

        /// <summary>
        /// Asks the board to stream the three IMU messages at 50000 us, which is 20 Hz, or to stop
        /// them. Each message gets its own SET_MESSAGE_INTERVAL command, with the message id as
        /// param1 and the interval as param2.
        /// </summary>
        private void SetMagSampleStreams(bool on)
        {
            // While disconnected the flag is cleared, so after a reconnect no stop request goes
            // out for a stream that was never requested on that link.
            if (!MainViewModel.IsConnected)
            {
                // 미연결에서는 요청을 보낼 대상이 없다.
                _magStreamsRequested = false;
                return;
            }
            // An on request is always resent even if already on; only redundant off requests are
            // suppressed.
            if (!on && !_magStreamsRequested) return;
            _magStreamsRequested = on;

            float interval = on ? MagSampleIntervalUs : 0f;
            MainViewModel.MavLinkService.SendCommandLong(
                (ushort)MAVLink.MAV_CMD.SET_MESSAGE_INTERVAL, (float)MAVLink.MAVLINK_MSG_ID.RAW_IMU, interval, 0, 0, 0, 0, 0);
            MainViewModel.MavLinkService.SendCommandLong(
                (ushort)MAVLink.MAV_CMD.SET_MESSAGE_INTERVAL, (float)MAVLink.MAVLINK_MSG_ID.SCALED_IMU2, on ? MagSampleIntervalUs : -1, 0, 0, 0, 0, 0);
            MainViewModel.MavLinkService.SendCommandLong(
                (ushort)MAVLink.MAV_CMD.SET_MESSAGE_INTERVAL, (float)MAVLink.MAVLINK_MSG_ID.SCALED_IMU3, on ? MagSampleIntervalUs : -1, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// compassIndex is 1-based here, unlike the 0-based ids in the MAG_CAL messages; any other
        /// value is silently ignored.
        /// </summary>
        public void HandleMagSample(int compassIndex, float x, float y, float z)
        {
            if (!IsCompassCalRunning) return;   // 캘리브레이션 밖의 시료는 의미 없는 데이터

            CompassSetupItem? target = compassIndex switch
            {
                1 => Compass1,
                2 => Compass2,
                3 => Compass3,
                _ => null
            };
            target?.AddMagSample(x, y, z);
        }

        /// <summary>
        /// Shared failure path for watchdog timeout and rejected start. It stops local timers and
        /// streams, cancels on the board if still connected, then keeps the run marked done so the
        /// reason stays visible.
        /// </summary>
        private void FailCompassCal(string reason)
        {
            StopCompassWatchdog();
            SetMagSampleStreams(false);
            if (MainViewModel.IsConnected)
            {
                // 시작했던 캘리브레이션을 보드에서도 멈춘다.
                MainViewModel.MavLinkService.SendCommandLong(
                    (ushort)MAV_CMD.DO_CANCEL_MAG_CAL, 0, 0, 1, 0, 0, 0, 0);
            }
            IsCompassCalRunning = false;
            // Some compasses may already be autosaved before the failure, so the message splits
            // saved and unsaved ones and still asks for a reboot for the saved ones.
            var savedIds = _magCalTracker.SavedIds();
            CompassCalRebootRequired = savedIds.Count > 0;
            if (savedIds.Count > 0)
            {
                reason += $"\n저장된 컴퍼스: {string.Join(", ", savedIds.Select(MagCalCompletionTracker.NameOf))}"
                        + $" — 이 값은 이미 기체에 저장되었으며 재부팅해야 적용됩니다."
                        + $"\n저장되지 않은 컴퍼스: {string.Join(", ", _magCalTracker.UnsavedIds().Select(MagCalCompletionTracker.NameOf))}";
            }
            CompassCalDone = true;
            CompassCalStatus = reason;
            // Progress values are kept, unlike in CancelCompassCal, so the user still sees how far
            // each compass got.
            Compass1.IsCalibrating = false;
            Compass2.IsCalibrating = false;
            Compass3.IsCalibrating = false;
            MainViewModel.LogCustomMavLinkMessage("[지자기 캘리브레이션] 중단: " + reason, SeverityLevel.Error);
            TtsService.Instance.SpeakAsync("지자기 캘리브레이션 실패", false);
        }

        [RelayCommand]
        private async Task StartCompassCal()
        {
            // A second press during a run is ignored instead of restarting the board calibration.
            if (!MainViewModel.IsConnected || IsCompassCalRunning) return;

            // 이번 실행의 세대. 타임아웃으로 실패 처리한 뒤 ACK가 늦게 돌아오면
            // 이미 끝난 캘리브레이션을 'ACK 없음'으로 다시 죽이거나, 사용자가
            // 재시작한 새 실행을 덮어쓰게 된다.
            int run = ++_compassCalRun;
            // Tracker and slot progress are cleared before IsCompassCalRunning turns true, so no
            // report from this run can land on stale state.
            _magCalTracker.Reset();
            Compass1.ResetProgress();
            Compass2.ResetProgress();
            Compass3.ResetProgress();
            // Only detected and enabled compasses show as calibrating; the completion check later
            // flags any of these that never reported.
            if (Compass1.IsDetected && Compass1.Use) Compass1.IsCalibrating = true;
            if (Compass2.IsDetected && Compass2.Use) Compass2.IsCalibrating = true;
            if (Compass3.IsDetected && Compass3.Use) Compass3.IsCalibrating = true;

            CompassCalDone = false;
            CompassCalRebootRequired = false;
            CompassCalStatus = "기체를 모든 방향으로 천천히 회전시키세요 (각 면이 위·아래·양옆·앞·뒤를 향하도록).";
            IsCompassCalRunning = true;
            MainViewModel.LogCustomMavLinkMessage("지자기 캘리브레이션 시작 명령 전송 (DO_START_MAG_CAL)", SeverityLevel.Info);
            ArmCompassWatchdog();
            SetMagSampleStreams(true);

            // Going by the MAVLink parameter order, 0, 1, 1 set a compass mask of zero, retry on
            // failure and autosave; autosave is what the autosaved field in reports reflects.
            var outcome = await MainViewModel.SendCommandInOrderAsync(
                (ushort)MAV_CMD.DO_START_MAG_CAL, 0, 1f, 1f, 0f, 0f, 0f, 0f);
            // A cancel, a watchdog failure or a newer run during the await makes this result
            // irrelevant.
            if (run != _compassCalRun || !IsCompassCalRunning) return;
            if (outcome.Result == MAV_RESULT.ACCEPTED) return;
            // Example: the ACK times out (no Result, not superseded) but compass 0 has already
            // sent progress, so Participants has one entry and the run goes on.
            if (!outcome.Result.HasValue && !outcome.Superseded && _magCalTracker.Participants.Count > 0)
            {
                // 시작 ACK가 없더라도 이미 진행 보고가 들어왔다면 실행을 부정하지 않는다.
                MainViewModel.LogCustomMavLinkMessage("[지자기 캘리브레이션] 시작 ACK 없음 — 진행 보고가 수신되어 계속합니다.", 4);
                return;
            }

            string reason = MainViewModel.DescribeCommandOutcome(outcome, "지자기 캘리브레이션 시작");
            // Only FAILED and TEMPORARILY_REJECTED get the extra hint; other outcomes use the
            // description from DescribeCommandOutcome alone.
            if (outcome.Result is MAV_RESULT.FAILED or MAV_RESULT.TEMPORARILY_REJECTED)
            {
                // 시동(ARM) 상태, 사용 가능한 컴퍼스 없음, 다른 캘리브레이션 진행 중 등에서
                // 거부되므로 그 가능성을 안내에 덧붙인다.
                reason += "\n기체가 시동(ARM) 상태이거나, 사용 가능한 컴퍼스가 없거나, 다른 캘리브레이션이 진행 중이면 거부됩니다.";
            }
            FailCompassCal(reason);
        }

        [RelayCommand]
        private void CancelCompassCal()
        {
            // Bumping the generation makes an in-flight StartCompassCal return right after its
            // await without calling FailCompassCal.
            _compassCalRun++; // 이후 도착하는 ACK를 무시한다
            if (MainViewModel.IsConnected)
            {
                MainViewModel.LogCustomMavLinkMessage("지자기 캘리브레이션 취소 명령 전송 (DO_CANCEL_MAG_CAL)", SeverityLevel.Info);
                MainViewModel.MavLinkService.SendCommandLong(
                    (ushort)MAV_CMD.DO_CANCEL_MAG_CAL, 0, 0, 1, 0, 0, 0, 0);
            }
            StopCompassWatchdog();
            SetMagSampleStreams(false);
            // Done stays false here, so the view returns to its idle state and does not show a
            // result.
            IsCompassCalRunning = false;
            CompassCalDone = false;
            CompassCalRebootRequired = false;
            CompassCalStatus = "캘리브레이션을 취소했습니다.";
            Compass1.ResetProgress();
            Compass2.ResetProgress();
            Compass3.ResetProgress();
        }

        [RelayCommand]
        private void RebootAfterCompassCal()
        {
            // 미연결에서는 재부팅 명령을 보낼 수 없으므로 안내만 한다.
            if (!MainViewModel.IsConnected)
            {
                CompassCalStatus = "연결되어 있지 않아 재부팅 명령을 보내지 못했습니다. 연결 후 다시 누르거나 기체 전원을 껐다 켜세요.";
                return;
            }
            // The reboot flag is cleared only after the command is sent; while disconnected it
            // stays set so the button remains.
            MainViewModel.SendRebootToVehicle(false);
            CompassCalRebootRequired = false;
            CompassCalStatus = "재부팅 명령을 전송했습니다. 보드가 다시 연결되면 캘리브레이션이 적용됩니다.";
        }

        // MAG_CAL_PROGRESS 메시지 처리.
        // 이 메시지에는 completion_mask(채워지는 격자)와 direction_x/y/z(안내 방향)가 실린다.
        public void HandleMagCalProgress(mavlink_mag_cal_progress_t p)
        {
            // Reports outside a run are logged rather than dropped silently, to show late or stray
            // messages.
            if (!IsCompassCalRunning)
            {
                MainViewModel.LogCustomMavLinkMessage($"[HandleMagCalProgress] 실행 중이 아님: 수신 무시 (compass={p.compass_id}, progress={p.completion_pct}%)", SeverityLevel.Info);
                return;
            }

            // The id is recorded in the tracker before slot mapping, so an id outside 0 to 2 still
            // counts as a participant even without a slot.
            _magCalTracker.OnProgress(p.compass_id);

            // Each progress report pushes the 45 second deadline back.
            ArmCompassWatchdog();
            CompassSetupItem? item = p.compass_id switch
            {
                0 => Compass1,
                1 => Compass2,
                2 => Compass3,
                _ => null
            };
            item?.UpdateProgress(p.completion_pct, p.completion_mask, p.direction_x, p.direction_y, p.direction_z);
        }

        // MAG_CAL_REPORT 메시지 처리.
        public void HandleMagCalReport(mavlink_mag_cal_report_t r)
        {
            if (!IsCompassCalRunning) return;

            // 보드가 보낸 컴퍼스 ID (0=1번 ... 2=3번)
            bool isSuccess = r.cal_status == (byte)MAG_CAL_STATUS.MAG_CAL_SUCCESS;

            // 컴퍼스별 성공·저장 상태를 추적한다
            _magCalTracker.OnReport(r.compass_id, isSuccess, r.autosaved == 1);

            switch (r.compass_id)
            {
                case 0:
                case 1:
                case 2:
                    // Inside the 0 to 2 case the default arm only covers id 2, so item is never
                    // null here.
                    CompassSetupItem? item = r.compass_id switch { 0 => Compass1, 1 => Compass2, _ => Compass3 };

                    if (item != null)
                    {
                        // autosaved==1: 보드가 이 컴퍼스의 결과를 자동 저장했다는 뜻
                        if (r.autosaved == 1)
                        {
                            item.Percent = 100;
                            item.IsComplete = true;
                            item.IsSuccess = isSuccess;
                            item.StatusText = $"완료 · fitness {r.fitness:0.0}";
                            if (isSuccess)
                            {
                                // 완료 상태에서도 구(球)를 가득 채워 둔다
                                var fullMask = new byte[10];
                                for (int b = 0; b < 10; b++) fullMask[b] = 0xFF;
                                item.CompletionMask = fullMask;
                            }
                        }
                        else
                        {
                            // Not autosaved means either success waiting to be saved or a failed
                            // attempt the board will retry, given the retry flag set at start;
                            // neither is final.
                            item.IsSuccess = false;
                            item.StatusText = isSuccess
                                ? "저장 대기 중…"
                                : $"재시도 중 ({(MAG_CAL_STATUS)r.cal_status})";
                        }
                    }
                    break;
            }

            // 모든 컴퍼스가 최종 상태로 도달하기 전까지만 대기한다.
            if (!_magCalTracker.IsComplete) return;

            StopCompassWatchdog();
            SetMagSampleStreams(false);
            IsCompassCalRunning = false;
            CompassCalDone = true;

            var savedIds = _magCalTracker.SavedIds();
            var failedIds = _magCalTracker.UnsavedIds();
            CompassCalRebootRequired = savedIds.Count > 0;
            string status;
            // If both lists were empty this first branch would still win and report success.
            if (failedIds.Count == 0)
            {
                status = "캘리브레이션 완료! 적용하려면 보드를 재부팅하세요.";
            }
            else if (savedIds.Count == 0)
            {
                status = "컴퍼스 캘리브레이션에 실패했습니다. 다시 시도하세요.";
            }
            else
            {
                status = $"일부 컴퍼스만 저장되었습니다. 저장됨: {string.Join(", ", savedIds.Select(MagCalCompletionTracker.NameOf))} / "
                       + $"실패: {string.Join(", ", failedIds.Select(MagCalCompletionTracker.NameOf))}. "
                       + "저장된 값은 재부팅해야 적용되며, 실패한 컴퍼스는 다시 시도하세요.";
            }

            // 사용 중인 컴퍼스라도 한 번도 진행 보고를 내지 않았다면 기체가 캘리브레이션하지 않은 것이다.
            var unmatched = new List<string>();
            // Index is 1-based, so Index - 1 is the board compass id the tracker stored. Example:
            // Compass2 has Index 2 and is matched against id 1.
            foreach (var compass in new[] { Compass1, Compass2, Compass3 })
            {
                if (compass.IsDetected && compass.Use
                    && !_magCalTracker.Participants.Contains((byte)(compass.Index - 1)))
                {
                    compass.IsCalibrating = false;
                    unmatched.Add(compass.Name);
                }
            }
            if (unmatched.Count > 0)
            {
                status += "\n기체가 캘리브레이션하지 않은 컴퍼스: " + string.Join(", ", unmatched)
                        + " (COMPASS_DEV_ID 설정 확인)";
            }
            CompassCalStatus = status;
        }

        public void NotifyPropertiesChanged()
        {
            // Posted at Background priority so callers on any thread can use it; the property
            // changes are raised later on the UI thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                OnPropertyChanged("IsConnected");
                Compass1.NotifyPropertiesChanged();
                Compass2.NotifyPropertiesChanged();
                Compass3.NotifyPropertiesChanged();
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        public override string Title => "Compass";
        public override string Description => "Calibrate internal and external compasses for accurate heading orientation.";
        public override string Icon => "🧭";

        /// <summary>
        /// Static, so every card instance binds to the same list; each Value is the number kept for
        /// the rotation option with that Name.
        /// </summary>
        public static List<CompassRotationOption> CompassRotationOptions { get; } = new List<CompassRotationOption>
        {
            new CompassRotationOption { Name = "ROTATION_NONE", Value = 0 },
            new CompassRotationOption { Name = "ROTATION_YAW_45", Value = 1 },
            new CompassRotationOption { Name = "ROTATION_YAW_90", Value = 2 },
            new CompassRotationOption { Name = "ROTATION_YAW_135", Value = 3 },
            new CompassRotationOption { Name = "ROTATION_YAW_180", Value = 4 },
            new CompassRotationOption { Name = "ROTATION_YAW_225", Value = 5 },
            new CompassRotationOption { Name = "ROTATION_YAW_270", Value = 6 },
            new CompassRotationOption { Name = "ROTATION_YAW_315", Value = 7 },
            new CompassRotationOption { Name = "ROTATION_ROLL_180", Value = 8 },
            new CompassRotationOption { Name = "ROTATION_ROLL_180_YAW_45", Value = 9 },
            new CompassRotationOption { Name = "ROTATION_ROLL_180_YAW_90", Value = 10 },
            new CompassRotationOption { Name = "ROTATION_ROLL_180_YAW_135", Value = 11 },
            new CompassRotationOption { Name = "ROTATION_ROLL_180_YAW_180", Value = 12 },
            new CompassRotationOption { Name = "ROTATION_ROLL_180_YAW_225", Value = 13 },
            new CompassRotationOption { Name = "ROTATION_ROLL_180_YAW_270", Value = 14 },
            new CompassRotationOption { Name = "ROTATION_ROLL_180_YAW_315", Value = 15 },
            new CompassRotationOption { Name = "ROTATION_ROLL_90", Value = 16 },
            new CompassRotationOption { Name = "ROTATION_ROLL_90_YAW_45", Value = 17 },
            new CompassRotationOption { Name = "ROTATION_ROLL_90_YAW_90", Value = 18 },
            new CompassRotationOption { Name = "ROTATION_ROLL_90_YAW_135", Value = 19 },
            new CompassRotationOption { Name = "ROTATION_ROLL_270", Value = 20 },
            new CompassRotationOption { Name = "ROTATION_ROLL_270_YAW_45", Value = 21 },
            new CompassRotationOption { Name = "ROTATION_ROLL_270_YAW_90", Value = 22 },
            new CompassRotationOption { Name = "ROTATION_ROLL_270_YAW_135", Value = 23 },
            new CompassRotationOption { Name = "ROTATION_PITCH_90", Value = 24 },
            new CompassRotationOption { Name = "ROTATION_PITCH_270", Value = 25 }
        };

        /// <summary>
        /// Holds the per-compass progress, success and save state for the current run; Reset is
        /// called at each start.
        /// </summary>
        private readonly MagCalCompletionTracker _magCalTracker = new();

        public CompassCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            // The indices 1 to 3 here are what the Index - 1 mapping in HandleMagCalReport relies
            // on.
            Compass1 = new CompassSetupItem(mainViewModel, 1);
            Compass2 = new CompassSetupItem(mainViewModel, 2);
            Compass3 = new CompassSetupItem(mainViewModel, 3);
        }
    }

    /// <summary>
    /// Immutable value holder with init-only properties; nothing in this view model creates or
    /// reads it.
    /// </summary>
    public sealed class CompassMotReading
    {
        public double ThrottlePercent { get; init; }
        public double CurrentA        { get; init; }
        public double InterferencePercent { get; init; }
        public double CompX { get; init; }
        public double CompY { get; init; }
        public double CompZ { get; init; }
    }
}
