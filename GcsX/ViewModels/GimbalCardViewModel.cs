/*
 * Drives a gimbal from this card. It shows the reported gimbal attitude, takes control of the
 * gimbal, sends angle and mount-mode commands, and hands control back when the card is left. Each
 * connect, reconnect, vehicle change or activation calls ResetVehicleState, which bumps _session;
 * every awaited command compares its captured session and drops late results. Slider moves go
 * through _gate: the first one waits for an acknowledged send, and later ones are sent by Pump on
 * each timer tick. A RestoreAsync started on deactivation is stored so the next takeover waits for
 * it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Services;
using GcsX.Utils;
using MAVLink;

namespace GcsX.ViewModels
{
    /// <summary>
    /// MAVLink 짐벌(마운트) 각도 제어 카드.
    /// 장착 짐벌 목록(GIMBAL_MANAGER_INFORMATION)과 짐벌 장치 자세
    /// (GIMBAL_DEVICE_ATTITUDE_STATUS, 클래식 MOUNT_ORIENTATION 폴백)을 보여 주고,
    /// 제어권을 얻은 뒤 각도 명령·모드 전환을 보낸다.
    /// </summary>
    public partial class GimbalCardViewModel : CardViewModelBase
    {
        /// <summary>
        /// Clamp ranges used by SetAnglesSilently; for example a request of (-120, 200) becomes
        /// pitch -90 and yaw 180.
        /// </summary>
        private const double PitchMin = -90.0;
        private const double PitchMax = 45.0;
        private const double YawMin = -180.0;
        private const double YawMax = 180.0;

        // GIMBAL_MANAGER_CAP_FLAGS_HAS_YAW_AXIS
        private const uint CapHasYawAxis = 256u;

        [ObservableProperty]
        private string _attitudeSourceLabel = "";

        [ObservableProperty]
        private string _yawFrameLabel = "";

        [ObservableProperty]
        private string _protocolLabel = "";

        [ObservableProperty]
        private bool _hasYawAxis = true;

        [ObservableProperty]
        private double _pitch;

        [ObservableProperty]
        private double _yaw;

        // Reported attitude. Display only.
        [ObservableProperty]
        private double _currentRoll;

        [ObservableProperty]
        private double _currentPitch;

        [ObservableProperty]
        private double _currentYaw;

        [ObservableProperty]
        private bool _hasOrientation;

        /// <summary>마지막 명령의 결과(거부·타임아웃 등) — null 이면 숨김.</summary>
        [ObservableProperty]
        private string? _statusText;

        [ObservableProperty]
        private bool _isStatusError;

        // True once the sliders hold a known angle (from the attitude stream or a
        // preset). Until then a slider change must not be treated as a command.
        [ObservableProperty]
        private bool _anglesSeeded;

        // Set after a retract preset; the angle controls stay disabled meanwhile.
        [ObservableProperty]
        private bool _isRetracted;

        /// <summary>
        /// None means no takeover yet, Taking means a takeover is awaiting its reply, and Taken
        /// means angle setpoints may be sent without a fresh takeover.
        /// </summary>
        private enum ControlState { None, Taking, Taken }

        private ControlState _control = ControlState.None;
        /// <summary>
        /// Shared takeover task, so concurrent actions join one request instead of each sending
        /// their own.
        /// </summary>
        private Task<bool>? _takeover;
        private Task? _restoreTask;
        /// <summary>
        /// Set when a takeover reply might have changed the gimbal, even on a non-accepted result;
        /// only then does leaving the card run RestoreAsync.
        /// </summary>
        private bool _mayHaveTakenControl;
        /// <summary>
        /// Incremented by every ResetVehicleState; async steps capture it before awaiting and stop
        /// if it changed, so replies from an old connection or vehicle never touch the current
        /// state.
        /// </summary>
        private int _session;
        /// <summary>
        /// Vehicle system id captured by BeginVehicleSession; OnSystemDetected compares against it.
        /// </summary>
        private byte _sessionSysId;
        private bool _streamRequested;

        private MavLinkService.GimbalTarget _target = MavLinkService.GimbalTarget.Classic;
        /// <summary>
        /// Sorted by device id, so Keys.First() is always the lowest id. Maps each reported gimbal
        /// device to its capability flags.
        /// </summary>
        private readonly SortedDictionary<byte, uint> _managers = new();

        private DispatcherTimer? _timer;
        private readonly SetpointGate<(float Pitch, float Yaw)> _gate =
            new(GimbalControl.SetpointInterval);
        private DateTime _lastDeviceStatusUtc = DateTime.MinValue;
        private DateTime _lastAttitudeUtc = DateTime.MinValue;
        /// <summary>
        /// True while SetAnglesSilently writes Pitch and Yaw, so those programmatic writes are not
        /// sent as commands.
        /// </summary>
        private bool _suppressSend;

        public GimbalCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            // Connection changes happen outside OnActivated/OnDeactivated, so the
            // session is restarted here.
            MainViewModel.PropertyChanged += (_, e) =>
            {
                // Any connect or disconnect ends the old session; a new one starts only when
                // connected and the card is expanded.
                if (e.PropertyName != nameof(MainViewModel.IsConnected)) return;
                ResetVehicleState();
                if (MainViewModel.IsConnected && IsCardExpanded)
                    BeginVehicleSession();
            };
        }

        public override string Title => "Gimbal";
        public override string Icon => "🎥";
        public override string Description => "카메라 짐벌 각도 제어 (MAVLink 마운트 / Gimbal v2)";

        /// <summary>
        /// Sliders stay inert until a known angle is seeded and while the gimbal is retracted.
        /// </summary>
        public bool CanCommandAngles => IsConnected && AnglesSeeded && !IsRetracted;
        public bool CanCommandYaw => CanCommandAngles && HasYawAxis;

        private MavLinkService Mav => MainViewModel.MavLinkService;

        partial void OnPitchChanged(double value) => OnSliderMoved();

        partial void OnYawChanged(double value) => OnSliderMoved();

        partial void OnAnglesSeededChanged(bool value) => NotifyControlState();

        partial void OnIsRetractedChanged(bool value) => NotifyControlState();

        partial void OnHasYawAxisChanged(bool value) => NotifyControlState();

        private void NotifyControlState()
        {
            OnPropertyChanged(nameof(CanCommandAngles));
            OnPropertyChanged(nameof(CanCommandYaw));
            LevelCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Picks the manager path for the lowest reported device id, or the classic mount path when
        /// no manager has reported; e.g. managers {2, 1} give device 1.
        /// </summary>
        private MavLinkService.GimbalTarget CurrentTarget()
        {
            if (_managers.Count > 0)
            {
                var id = _managers.Keys.First();
                return new MavLinkService.GimbalTarget(true, id);
            }
            return MavLinkService.GimbalTarget.Classic;
        }

        /// <summary>
        /// Every slider change submits the latest setpoint. Once control is Taken it is sent
        /// through Pump. Otherwise the change waits for control and then sends one acknowledged
        /// command, so the first result appears in StatusText.
        /// </summary>
        private async void OnSliderMoved()
        {
            if (_suppressSend || !CanCommandAngles) return;

            _gate.Submit(((float)Pitch, (float)Yaw));

            if (_control == ControlState.Taken)
            {
                Pump();
                return;
            }

            int session = _session;
            if (!await EnsureControlAsync() || session != _session) return;
            await SendPendingAckedAsync("각도 명령", session);
        }

        /// <summary>
        /// Unacknowledged send used for continuous dragging. It is called on slider moves and timer
        /// ticks and sends only when the gate yields a setpoint.
        /// </summary>
        private void Pump()
        {
            if (_control != ControlState.Taken || !MainViewModel.IsConnected) return;
            if (!_gate.TryTake(DateTime.UtcNow, out var sp)) return;
            Mav.SendGimbalAngles(_target, sp.Pitch, sp.Yaw);
        }

        /// <summary>
        /// Takes whatever the gate holds right now. The session check after the await keeps a reply
        /// from a reset session from being shown.
        /// </summary>
        private async Task SendPendingAckedAsync(string label, int session)
        {
            if (!_gate.TakeNow(DateTime.UtcNow, out var sp)) return;
            var result = await Mav.SendGimbalAnglesAckedAsync(_target, sp.Pitch, sp.Yaw);
            if (session != _session) return;
            ShowResult(label, result);
        }

        /// <summary>
        /// 제어권 획득을 동작 간에 공유한다. 진행 중인 획득이 있으면 그것에 합류해,
        /// 두 조작이 각각 획득을 시작하지 않도록 막는다. 끝난 획득은 다시 시작한다.
        /// </summary>
        private Task<bool> EnsureControlAsync()
        {
            if (_control == ControlState.Taken)
                return Task.FromResult(true);
            // Rejoin an in-flight takeover; start a new one only if none exists or the last one
            // finished (including failures).
            if (_takeover is null || _takeover.IsCompleted)
                _takeover = TakeControlAsync();
            return _takeover;
        }

        /// <summary>
        /// Result is true only when the vehicle answered ACCEPTED or IN_PROGRESS and the session
        /// did not change during either await.
        /// </summary>
        private async Task<bool> TakeControlAsync()
        {
            int session = _session;
            _control = ControlState.Taking;

            // A previous visit's restore may still be in flight; wait for it first.
            var restore = _restoreTask;
            // A release or mode restore from the previous visit could otherwise arrive after this
            // takeover and undo it.
            if (restore is { IsCompleted: false })
                await restore;
            if (session != _session) return false;

            var target = CurrentTarget();
            var result = target.UseManager
                ? await Mav.TakeGimbalManagerControlAsync(target.DeviceId)
                : await Mav.ConfigureGimbalTargetingAsync();
            if (session != _session) return false;

            // Recorded before the accept check, so RestoreAsync also runs for results that are not
            // accepted but may still have taken effect.
            if (GimbalControl.TakeoverMayHaveApplied(result))
            {
                _mayHaveTakenControl = true;
                _target = target;
            }

            if (result != MAVLink.MAV_RESULT.ACCEPTED && result != MAVLink.MAV_RESULT.IN_PROGRESS)
            {
                ShowResult("짐벌 제어 전환", result);
                // Drop the queued setpoint so it is not sent by a later takeover.
                _gate.Clear();
                _control = ControlState.None;
                return false;
            }

            _control = ControlState.Taken;
            ClearStatus();
            // The label now reflects the locked _target rather than CurrentTarget.
            UpdateProtocolLabel();
            return true;
        }

        [RelayCommand]
        private Task Center() => ApplyAnglePresetAsync(0.0, 0.0, "중앙");

        [RelayCommand]
        private Task PointDown() => ApplyAnglePresetAsync(PitchMin, 0.0, "수직 하방");

        /// <summary>
        /// 수평은 피치만 0 으로 만들고 현재 Yaw 는 그대로 둔다.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCommandAngles))]
        private Task Level() => ApplyAnglePresetAsync(0.0, Yaw, "수평");

        [RelayCommand]
        private Task Retract() => ApplyModePresetAsync(MAV_MOUNT_MODE.RETRACT, "접기");

        [RelayCommand]
        private Task Neutral() => ApplyModePresetAsync(MAV_MOUNT_MODE.NEUTRAL, "중립");

        private async Task ApplyAnglePresetAsync(double pitch, double yaw, string label)
        {
            if (!MainViewModel.IsConnected) return;

            // Without a yaw axis the yaw is forced to 0. Written silently so OnPitchChanged and
            // OnYawChanged do not send a second command.
            SetAnglesSilently(pitch, HasYawAxis ? yaw : 0.0);
            AnglesSeeded = true;
            // An angle preset is the only way out of the retracted state.
            IsRetracted = false;

            // Latest-wins: the preset replaces any pending setpoint.
            _gate.Submit(((float)Pitch, (float)Yaw));

            int session = _session;
            if (!await EnsureControlAsync() || session != _session) return;
            await SendPendingAckedAsync(label, session);
        }

        private async Task ApplyModePresetAsync(MAV_MOUNT_MODE mode, string label)
        {
            if (!MainViewModel.IsConnected) return;

            // A pending slider setpoint must not follow the mode change and move the gimbal back
            // out of it.
            _gate.Clear();

            int session = _session;
            if (!await EnsureControlAsync() || session != _session) return;

            var result = await Mav.SetGimbalPresetAsync(_target, mode);
            if (session != _session) return;

            ShowResult(label, result);
            // Only when the mode may have been applied are the angles unseeded. After NEUTRAL the
            // next attitude report reseeds the sliders; after RETRACT reseeding is skipped until
            // an angle preset clears IsRetracted.
            if (!GimbalControl.TakeoverMayHaveApplied(result)) return;

            IsRetracted = mode == MAV_MOUNT_MODE.RETRACT;
            AnglesSeeded = false;
        }

        private void SetAnglesSilently(double pitch, double yaw)
        {
            _suppressSend = true;
            // The finally block re-enables sending even if a property-change handler throws.
            try
            {
                Pitch = Math.Clamp(pitch, PitchMin, PitchMax);
                Yaw = Math.Clamp(yaw, YawMin, YawMax);
            }
            finally
            {
                _suppressSend = false;
            }
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            Mav.GimbalAttitudeReceived += OnGimbalAttitude;
            Mav.GimbalManagerInformationReceived += OnManagerInformation;
            Mav.MavlinkSystemDetected += OnSystemDetected;

            // Start from a clean session on every activation. The attitude stream and manager
            // information are requested only while connected.
            ResetVehicleState();
            if (MainViewModel.IsConnected) BeginVehicleSession();

            // The timer is created once and reused across activations.
            _timer ??= CreateTimer();
            _timer.Start();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            _timer?.Stop();
            Mav.GimbalAttitudeReceived -= OnGimbalAttitude;
            Mav.GimbalManagerInformationReceived -= OnManagerInformation;
            Mav.MavlinkSystemDetected -= OnSystemDetected;

            // These values are captured before ResetVehicleState clears them, because RestoreAsync
            // and the stream shutdown need them.
            bool connected = MainViewModel.IsConnected;
            var target = _target;
            bool hadControl = _mayHaveTakenControl;
            bool wasRetracted = IsRetracted;
            int gimbals = _managers.Count;
            bool hadStream = _streamRequested;

            ResetVehicleState();
            // Stream off only if this visit turned it on.
            if (connected && hadStream)
            {
                Mav.SetGimbalAttitudeStream(false);
            }
            // Building the card but never applying a value or retracting must not
            // touch the gimbal — a screen visit alone may not move control.
            if (connected && hadControl)
                _restoreTask = RestoreAsync(target, wasRetracted, gimbals);
        }

        /// <summary>
        /// 화면을 떠날 때 제어권을 돌려주고 기본 조종 모드로 되돌린다.
        /// 다른 제어권자(조이스틱 등)가 쓸 수 있도록 릴리스를 먼저 보낸다.
        /// </summary>
        private async Task RestoreAsync(MavLinkService.GimbalTarget target, bool retracted, int gimbalCount)
        {
            // Collects one status line per step. Any failed step marks the whole status as an
            // error.
            var lines = new List<string>();
            bool error = false;

            // On the manager path, control is released first, before any mode restore.
            if (target.UseManager)
            {
                var release = await Mav.ReleaseGimbalManagerControlAsync(target.DeviceId);
                if (GimbalControl.DescribeResult("제어권 반납", release) is { } line)
                {
                    lines.Add(line);
                    error = true;
                }
            }

            // The second argument is fixed to true because RestoreAsync only runs when control may
            // have been taken.
            bool restore = GimbalControl.ShouldRestoreOnLeave(
                MainViewModel.IsConnected, true, retracted);

            if (restore && GimbalControl.CanRestoreViaMountConfigure(target.UseManager, gimbalCount))
            {
                // ReadDefaultMode may return null when the parameter is missing, so RestoreModeFor
                // gets a nullable value.
                var mode = GimbalControl.RestoreModeFor(ReadDefaultMode(target));
                var result = await Mav.SetMountModeAsync(mode);
                if (GimbalControl.DescribeResult($"{mode} 복귀", result) is { } line)
                {
                    lines.Add(line);
                    error = true;
                }
                else
                {
                    lines.Add($"화면을 떠나 짐벌을 {mode} 모드로 되돌렸습니다.");
                }
            }
            else if (retracted)
            {
                // Restoring RC mode would move the camera out of its retracted position.
                lines.Add("접힌 상태라 RC 모드로 되돌리지 않았습니다 (화면 전환으로 펼쳐지지 않도록).");
            }

            // With no lines at all the status is hidden.
            StatusText = lines.Count > 0 ? string.Join("\n", lines) : null;
            IsStatusError = error;
        }

        /// <summary>
        /// 클래식 경로의 모드 되돌림 기준. 실제로 받지 못할 수 있고
        /// NaN 으로 올 수도 있어 보조 자료로만 쓴다.
        /// </summary>
        private float? ReadDefaultMode(MavLinkService.GimbalTarget target)
        {
            // Parameter instance 2 is used only for manager device id 2; device 1, any other id
            // and the classic path all read MNT1_DEFLT_MODE.
            int instance = target.UseManager && target.DeviceId == 2 ? 2 : 1;
            return MainViewModel.Parameters.TryGetValue($"MNT{instance}_DEFLT_MODE", out var value)
                ? value
                : null;
        }

        private void BeginVehicleSession()
        {
            // Recorded so heartbeats from this same vehicle do not restart the session.
            _sessionSysId = Mav.TargetSystemId;
            Mav.RequestGimbalManagerInformation();
            Mav.SetGimbalAttitudeStream(true);
            _streamRequested = true;
            UpdateProtocolLabel();
        }

        private void ResetVehicleState()
        {
            // Invalidates every in-flight await. _restoreTask is not cleared, so a pending restore
            // still finishes and the next takeover waits for it.
            _session++;
            _control = ControlState.None;
            _takeover = null;
            _mayHaveTakenControl = false;
            _target = MavLinkService.GimbalTarget.Classic;
            _streamRequested = false;
            _managers.Clear();
            _gate.Clear();
            _lastDeviceStatusUtc = DateTime.MinValue;
            _lastAttitudeUtc = DateTime.MinValue;
            AnglesSeeded = false;
            IsRetracted = false;
            HasOrientation = false;
            // Yaw is assumed present until a manager reports flags without the yaw bit.
            HasYawAxis = true;
            UpdateProtocolLabel();
            NotifyControlState();
        }

        private void OnSystemDetected(byte sysId, byte compId)
        {
            // Restart only when the responding vehicle is not the one this session
            // was created for. A periodic heartbeat must not reset a live session.
            Dispatcher.UIThread.Post(() =>
            {
                // Ignored while collapsed, because the session is rebuilt when the card is next
                // activated.
                if (!IsCardExpanded || sysId == _sessionSysId) return;
                ResetVehicleState();
                if (MainViewModel.IsConnected) BeginVehicleSession();
            });
        }

        private void OnManagerInformation(MavLinkService.GimbalManagerInfo info)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!IsCardExpanded) return;
                // A repeated report for the same device overwrites its flags instead of adding a
                // new entry.
                _managers[info.DeviceId] = info.CapFlags;

                // Once control is taken, the yaw capability follows the controlled device; before
                // that it follows the lowest device id, matching CurrentTarget.
                var device = _control == ControlState.Taken ? _target.DeviceId
                                                      : _managers.Keys.First();
                if (_managers.TryGetValue(device, out var flags))
                    HasYawAxis = (flags & CapHasYawAxis) != 0;

                UpdateProtocolLabel();
            });
        }

        private void UpdateProtocolLabel()
        {
            var effective = _control == ControlState.Taken ? _target : CurrentTarget();
            ProtocolLabel = effective.UseManager
                ? $"Gimbal Protocol v2 — 짐벌 장치 #{effective.DeviceId}" +
                  (_managers.Count > 1 ? $" (총 {_managers.Count}개 중 첫 번째)" : "")
                : "클래식 마운트 프로토콜 (DO_MOUNT_CONTROL) — 짐벌 매니저 미검출";
        }

        private void OnGimbalAttitude(MavLinkService.GimbalAttitude a)
        {
            Dispatcher.UIThread.Post(() => ApplyAttitude(a));
        }

        /// <summary>
        /// Runs on the UI thread. Device attitude reports are always accepted. Other sources pass
        /// only if GimbalControl.AcceptAttitude allows them given the time of the last device
        /// report.
        /// </summary>
        private void ApplyAttitude(MavLinkService.GimbalAttitude a)
        {
            if (!IsCardExpanded) return;

            var now = DateTime.UtcNow;
            if (a.Source == GimbalControl.AttitudeSource.DeviceAttitudeStatus)
            {
                // With several gimbals attached, ignore reports for a different one.
                if (_managers.Count > 1 && a.DeviceId != 0
                    && a.DeviceId != CurrentTarget().DeviceId)
                {
                    return;
                }
                _lastDeviceStatusUtc = now;
            }
            else if (!GimbalControl.AcceptAttitude(a.Source, now, _lastDeviceStatusUtc))
            {
                return;
            }

            CurrentRoll = a.Euler.RollDeg;
            CurrentPitch = a.Euler.PitchDeg;
            CurrentYaw = a.Euler.YawDeg;
            // The yaw frame label comes from the report's YawIsEarthFrame flag.
            YawFrameLabel = a.Euler.YawIsEarthFrame ? "북쪽 기준" : "기체 기준";
            AttitudeSourceLabel = a.Source == GimbalControl.AttitudeSource.DeviceAttitudeStatus
                ? "GIMBAL_DEVICE_ATTITUDE_STATUS"
                : "MOUNT_ORIENTATION";

            _lastAttitudeUtc = now;
            HasOrientation = true;

            // Seed once from the reported attitude so the first drag does not
            // jump the gimbal to a hardcoded angle.
            if (!AnglesSeeded && !IsRetracted)
            {
                // The slider yaw is derived by GimbalControl.BodyYawDeg from the report and the
                // vehicle yaw, not taken directly from the report.
                SetAnglesSilently(a.Euler.PitchDeg,
                    HasYawAxis ? GimbalControl.BodyYawDeg(a.Euler, MainViewModel.AttitudeYaw) : 0.0);
                AnglesSeeded = true;
            }
        }

        private DispatcherTimer CreateTimer()
        {
            // The tick interval equals the setpoint interval, so each tick can flush at most one
            // queued setpoint.
            var timer = new DispatcherTimer { Interval = GimbalControl.SetpointInterval };
            timer.Tick += (_, _) =>
            {
                // The orientation display hides itself when no report has arrived within
                // AttitudeStaleAfter.
                if (HasOrientation && DateTime.UtcNow - _lastAttitudeUtc > GimbalControl.AttitudeStaleAfter)
                    HasOrientation = false;
                Pump();
            };
            return timer;
        }

        private void ShowResult(string label, MAVLink.MAV_RESULT? result)
        {
            // A null description is treated as success and clears any earlier error; any text is
            // shown as an error.
            var text = GimbalControl.DescribeResult(label, result);
            if (text is null)
            {
                ClearStatus();
                return;
            }
            StatusText = text;
            IsStatusError = true;
        }

        private void ClearStatus()
        {
            StatusText = null;
            IsStatusError = false;
        }
    }
}
