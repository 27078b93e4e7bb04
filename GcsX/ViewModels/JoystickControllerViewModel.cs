using System;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Services;
using MAVLink;

namespace GcsX.ViewModels;

// 게임패드 수동 조종의 상태·계산 본체.
//
// 설계 계약:
//  - 채널은 MAVLink 오버라이드(RC_CHANNELS_OVERRIDE)로 40ms마다 보낸다.
//  - 활성화 전에 로그 재생·연결·게임패드·기체 파라미터·무장 상태·스로틀을 확인하고, 허용되지 않으면 켜지 않는다.
//  - 스로틀은 판정이 램프 시작값을 주면 그 값에서 1초에 걸쳐 스틱 값으로 넘어간다.
//  - 해제(어떤 경우든) = 오버라이드 해제 전송 + 40ms 간격 2회. 해제 전송이 끝나기 전에는 연결 해제를
//    시작하지 않도록 StopBeforeDisconnectAsync와 StopBeforeShutdown이 관문이 된다.
//  - 피드백은 기체의 RC_CHANNELS 에코로 본다.
public partial class JoystickControllerViewModel : ObservableObject, IDisposable
{
    private const int SendIntervalMs = 40;
    private const int UiIntervalMs = 100;
    private const int ReleaseRepeat = 3;
    private const int ThrottleRampMs = 1000;
    private const int KillComboHoldMs = 1000;
    private const int ReleaseWaitMs = 400;
    private const long VehicleRcStaleMs = 3000;
    private const GamepadButtons KillCombo = GamepadButtons.Start | GamepadButtons.Back;

    // 제어 상태(Idle/Active/Releasing)는 _sendLock으로 보호한다.
    // 대상 sysid/compid·채널 범위·설정 캐시는 활성화 때마다 그 시점의 값으로 다시 잡는다.
    private readonly MavLinkService _mav;
    private readonly JoystickConfig _config = new();
    private readonly object _sampleLock = new();   // _lastSample + _lastChannels
    private readonly object _sendLock = new();     // 전송 상태 + 아래 캐시
    private readonly object _echoLock = new();     // _echo

    private readonly OverrideEchoMonitor _echo = new();
    private readonly ManualResetEventSlim _releaseDone = new(initialState: true);
    private System.Threading.Timer? _sendTimer;
    private DispatcherTimer? _uiTimer;
    private volatile bool _disposed;

    private enum Phase { Idle, Active, Releasing }
    private Phase _phase = Phase.Idle;
    private volatile bool _active;            // true인 동안만 SendTick이 RC_CHANNELS_OVERRIDE를 보낸다
    private int _releasesLeft;
    private GamepadState _lastSample = GamepadState.Disconnected;
    private ushort[] _lastChannels = new ushort[18];

    private int _slot = -1;
    private byte _targetSys;
    private byte _targetComp;
    private JoystickConfig _activeConfig = new();
    private RcMap _map = RcMap.Default;
    private RcChannelRange[] _ranges = [];
    private ushort? _rampStart;
    private long _enabledAtMs;
    private long? _killHeldSinceMs;
    private byte _vehicleRcSys;
    private readonly ushort[] _vehicleRc = new ushort[16];
    private long _vehicleRcAtMs = long.MinValue;

    public event Action<string>? Notice;

    public Array AxisOptions { get; } = Enum.GetValues(typeof(JoystickAxis));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConfigEditable))]
    private bool _enabled;
    [ObservableProperty] private bool _isGamepadConnected;

    [ObservableProperty] private double _leftX;
    [ObservableProperty] private double _leftY;
    [ObservableProperty] private double _rightX;
    [ObservableProperty] private double _rightY;
    [ObservableProperty] private double _leftTrigger;
    [ObservableProperty] private double _rightTrigger;

    [ObservableProperty] private int _rollOut;
    [ObservableProperty] private int _pitchOut;
    [ObservableProperty] private int _throttleOut;
    [ObservableProperty] private int _yawOut;
    [ObservableProperty] private string _channelMapText = "RCMAP: 활성화 시 기체 파라미터에서 읽음";

    [ObservableProperty] private double _deadzone;
    [ObservableProperty] private double _expo;

    [ObservableProperty] private JoystickAxis _rollAxis;
    [ObservableProperty] private bool _rollReverse;
    [ObservableProperty] private JoystickAxis _pitchAxis;
    [ObservableProperty] private bool _pitchReverse;
    [ObservableProperty] private JoystickAxis _throttleAxis;
    [ObservableProperty] private bool _throttleReverse;
    [ObservableProperty] private JoystickAxis _yawAxis;
    [ObservableProperty] private bool _yawReverse;

    public bool IsConfigEditable => !Enabled;

    /// <summary>
    /// The backing fields are assigned directly so the partial On…Changed hooks don't write the
    /// same values back into _config.
    /// </summary>
    public JoystickControllerViewModel(MavLinkService mav)
    {
        _mav = mav;
        _mav.PacketReceived += OnPacketReceived;

        _deadzone = _config.Deadzone;
        _expo = _config.Expo;
        _rollAxis = _config.Roll.Axis;
        _rollReverse = _config.Roll.Reverse;
        _pitchAxis = _config.Pitch.Axis;
        _pitchReverse = _config.Pitch.Reverse;
        _throttleAxis = _config.Throttle.Axis;
        _throttleReverse = _config.Throttle.Reverse;
        _yawAxis = _config.Yaw.Axis;
        _yawReverse = _config.Yaw.Reverse;
    }

    /// <summary>호출자 쪽에서 제어를 강제로 끄기만 한다.</summary>
    public void ForceDisable()
    {
        if (Enabled) Enabled = false;
    }

    [RelayCommand]
    private void Disable() => ForceDisable();

    // ─── 문맥 접속 ───

    public Func<bool>? IsBlocked { get; set; }
    public Func<bool>? IsArmed { get; set; }
    public Func<bool>? ParametersReady { get; set; }
    /// <summary>대상 기체 파라미터 캐시 조회. 없으면 null.</summary>
    public Func<string, float?>? GetParameter { get; set; }

    partial void OnEnabledChanged(bool value)
    {
        if (value) StartControl();
        else StopControl();
    }

    partial void OnDeadzoneChanged(double value) => _config.Deadzone = (float)value;
    partial void OnExpoChanged(double value) => _config.Expo = (float)value;
    partial void OnRollAxisChanged(JoystickAxis value) => _config.Roll.Axis = value;
    partial void OnRollReverseChanged(bool value) => _config.Roll.Reverse = value;
    partial void OnPitchAxisChanged(JoystickAxis value) => _config.Pitch.Axis = value;
    partial void OnPitchReverseChanged(bool value) => _config.Pitch.Reverse = value;
    partial void OnThrottleAxisChanged(JoystickAxis value) => _config.Throttle.Axis = value;
    partial void OnThrottleReverseChanged(bool value) => _config.Throttle.Reverse = value;
    partial void OnYawAxisChanged(JoystickAxis value) => _config.Yaw.Axis = value;
    partial void OnYawReverseChanged(bool value) => _config.Yaw.Reverse = value;

    // 기체 전환: 바뀐 대상의 기체로는 제어를 이어가지 않는다.
    public void OnVehicleLatched(byte sysId)
    {
        // This only acts while actually sending. A latch on a different system during Releasing
        // leaves the pending releases aimed at the old target.
        if (Enabled && _active && sysId != _targetSys)
        {
            Notice?.Invoke($"대상 기체가 바뀌어(SYSID {_targetSys} → {sysId}) 조이스틱 조종을 해제합니다.");
            Enabled = false;
        }
    }

    // ─── 활성화 / 해제 ───

    private void Refuse(string message)
    {
        Notice?.Invoke(message);
        // Refuse runs inside OnEnabledChanged(true), within the switch's own write, which doesn't
        // read back a change made there, so false is set once that write is over. It re-enters
        // OnEnabledChanged and then StopControl, where _phase is still Idle, so no release is sent.
        Dispatcher.UIThread.Post(() => Enabled = false);   // OnEnabledChanged를 거쳐 StopControl로 이어진다
    }

    private void StartControl()
    {
        float? Param(string name) => GetParameter?.Invoke(name);

        // ① 로그 재생·링크 상태
        if (IsBlocked?.Invoke() ?? false)
        {
            Refuse("로그 재생 중에는 조이스틱 조종을 사용할 수 없습니다. 재생을 종료하세요.");
            return;
        }
        if (!_mav.IsConnected)
        {
            Refuse("조이스틱 조종: 기체에 연결되어 있지 않습니다.");
            return;
        }

        var pad = App.GamepadService.Poll();
        if (!pad.Connected)
        {
            Refuse("조이스틱 조종: 게임패드를 찾을 수 없습니다.");
            return;
        }

        // 직전 해제 전송이 채 끝나지 않았으면 잠깐 기다린다.
        if (!_releaseDone.IsSet) _releaseDone.Wait(ReleaseWaitMs);

        // ② 기체 파라미터 준비(활성화 시 한 번)
        bool paramsReady = ParametersReady?.Invoke() ?? false;
        bool mapValid = RcMap.TryCreate(
            Param("RCMAP_ROLL"), Param("RCMAP_PITCH"), Param("RCMAP_THROTTLE"), Param("RCMAP_YAW"),
            out var map, out string mapInvalidReason);

        // Ranges are built only for channels 1–8, so the mapped axes are assumed to fall in that
        // span.
        var ranges = new RcChannelRange[8];
        for (int ch = 1; ch <= 8; ch++)
            ranges[ch - 1] = RcChannelRange.FromParameters(
                Param($"RC{ch}_MIN"), Param($"RC{ch}_TRIM"), Param($"RC{ch}_MAX"));

        // ③ 안전 항목 판정 — 현재 스틱으로 만든 스로틀 값과 기체의 RC 에코로 판정한다.
        var cfg = _config.Snapshot();
        var sample = JoystickMapping.BuildOverride(pad, cfg, map, ranges);
        // RCMAP channel numbers are 1-based, so index = channel − 1. For example, throttle on
        // channel 3 reads sample[2].
        ushort currentThrottle = sample[map.Throttle - 1];
        byte targetSys = _mav.TargetSystemId;
        byte targetComp = _mav.TargetComponentId;
        ushort vehicleThrottle = VehicleRcFor(targetSys, map.Throttle);
        var decision = JoystickMapping.EvaluateEnable(
            paramsReady, mapValid, mapInvalidReason, IsArmed?.Invoke() ?? false,
            currentThrottle, ranges[map.Throttle - 1], vehicleThrottle);
        if (!decision.Allowed)
        {
            Refuse("조이스틱 조종: " + decision.Reason);
            return;
        }

        // ④ 활성화 상태 설정
        lock (_echoLock) _echo.Reset();
        // A fresh zeroed array lets the UI show 0 until the first Active tick, instead of the
        // previous session's outputs.
        lock (_sampleLock) _lastChannels = new ushort[18];
        lock (_sendLock)
        {
            _targetSys = targetSys;
            _targetComp = targetComp;
            _slot = pad.Slot;
            _activeConfig = cfg;
            _map = map;
            _ranges = ranges;
            _rampStart = decision.ThrottleRampStart;
            _enabledAtMs = Environment.TickCount64;
            _killHeldSinceMs = null;
            // This is reset under _sendLock in the same step that enters Active, so a disconnect
            // or shutdown gate waiting on it cannot slip through between enabling and the first
            // release.
            _releaseDone.Reset();
            _phase = Phase.Active;
            _active = true;
        }

        ChannelMapText = $"RCMAP {map}  ·  SYSID {targetSys}  ·  패드 {pad.Slot + 1}";
        // The send timer is created once and then runs for the life of the object. While Idle it
        // returns immediately, and it also drives the Releasing repeats after the UI has turned
        // control off.
        _sendTimer ??= new System.Threading.Timer(SendTick, null, 0, SendIntervalMs);
        if (_uiTimer == null)
        {
            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(UiIntervalMs) };
            _uiTimer.Tick += (_, _) => ReflectToUi();
        }
        // The UI timer is restarted on every enable and stopped by StopControl, so the previews
        // only update while control is on.
        _uiTimer.Start();

        Notice?.Invoke(decision.ThrottleRampStart is { } rs
            ? $"조이스틱 수동 조종 활성화 — 스로틀은 현재 {rs}µs에서 1초에 걸쳐 스틱으로 넘어갑니다. 해제: Back+Start 1초."
            : "조이스틱 수동 조종 활성화 — 기체가 게임패드 스틱을 따릅니다. 해제: Back+Start 1초.");
    }

    private void StopControl()
    {
        _uiTimer?.Stop();

        // 켜져 있던 경우에만 해제 전송을 시작한다.
        lock (_sendLock)
            if (_phase == Phase.Active) BeginReleaseLocked();

        IsGamepadConnected = false;
        LeftX = LeftY = RightX = RightY = LeftTrigger = RightTrigger = 0;
        RollOut = PitchOut = ThrottleOut = YawOut = 0;
    }

    /// <summary>송신을 멈추고 해제 전송을 시작한다 — Releasing 상태에 들어간 쪽은 남은 해제 2회가 끝난 뒤에만
    /// 완료한다(40ms × 2 = 80ms, 송신 틱 경유).</summary>
    private void BeginReleaseLocked()
    {
        _active = false;
        _mav.ReleaseRcOverride(_targetSys, _targetComp);
        // The first release goes out right here and the remaining ReleaseRepeat − 1 go out on send
        // ticks: with 3, that is 1 now plus 2 more at 40ms each, about 80ms in total. _releaseDone
        // is set only when the count reaches zero.
        _releasesLeft = ReleaseRepeat - 1;
        if (_releasesLeft > 0)
        {
            _phase = Phase.Releasing;
        }
        else
        {
            _phase = Phase.Idle;
            _releaseDone.Set();
        }
    }

    /// <summary>연결 해제의 관문 — 제어를 끄고 해제 전송이 끝날 때까지(최대 400ms) 기다린다.</summary>
    public async System.Threading.Tasks.Task StopBeforeDisconnectAsync()
    {
        // When control is already off and no release is pending, the gate returns at once without
        // waiting.
        if (!Enabled && _releaseDone.IsSet) return;
        ForceDisable();
        // The blocking wait runs on the thread pool so the UI thread can still process the posts
        // that FailLocked may queue.
        await System.Threading.Tasks.Task.Run(() => _releaseDone.Wait(ReleaseWaitMs));
    }

    /// <summary>앱 종료 관문 — 제어를 끄고 해제 전송을 기다린 뒤(최대 400ms) 정리한다.</summary>
    public void StopBeforeShutdown()
    {
        ForceDisable();
        // This waits synchronously, up to 400ms, so releases reach the link before Dispose stops
        // the send timer.
        _releaseDone.Wait(ReleaseWaitMs);
        Dispose();
    }

    private void SendTick(object? _)
    {
        if (_disposed) return;
        // A tick that finds the lock held is skipped rather than queued, so timer callbacks never
        // pile up or send out of order; that tick simply sends nothing.
        if (!System.Threading.Monitor.TryEnter(_sendLock)) return;  // 전 틱이 아직 보내는 중이다
        try
        {
            switch (_phase)
            {
                case Phase.Idle: return;
                case Phase.Releasing:
                    _mav.ReleaseRcOverride(_targetSys, _targetComp);
                    if (--_releasesLeft <= 0)
                    {
                        _phase = Phase.Idle;
                        _releaseDone.Set();
                    }
                    return;
            }

            // ── Active ──
            ActiveTickLocked();
        }
        catch (Exception ex)
        {
            // 예기치 않은 예외가 나면 제어를 유지하지 않는다.
            if (_phase == Phase.Active)
                FailLocked("조이스틱 조종 오류로 조종을 해제합니다: " + ex.Message);
        }
        finally
        {
            System.Threading.Monitor.Exit(_sendLock);
        }
    }

    // Poll → Kill → 스케일 → 램프 → 전송 순서.
    private void ActiveTickLocked()
    {
        // 로그 재생이 시작됐거나 기체 연결이 끊겼으면 보내지 않는다.
        if (IsBlocked?.Invoke() ?? false)
        {
            FailLocked("로그 재생이 시작되어 조이스틱 조종을 해제합니다.");
            return;
        }
        if (!_mav.IsConnected)
        {
            FailLocked("기체 연결이 끊겨 조이스틱 조종을 해제합니다.");
            return;
        }
        // 링크의 대상(시스템·컴포넌트)이 바뀌면 계속하지 않는다.
        if (_mav.TargetSystemId != _targetSys || _mav.TargetComponentId != _targetComp)
        {
            FailLocked("링크의 대상 기체가 바뀌어 조이스틱 조종을 해제합니다.");
            return;
        }

        var pad = App.GamepadService.Poll(_slot);
        if (!pad.Connected)
        {
            FailLocked("게임패드 연결이 끊겨 조이스틱 조종을 해제합니다.");
            return;
        }

        long now = Environment.TickCount64;

        // 킬 입력 Back+Start 1초(유지) — 게임패드 전용 즉시 해제.
        if (pad.IsPressed(KillCombo))
        {
            // Only the first tick of a hold records the start time. Letting go of either button
            // clears it, so the 1000ms must be one continuous hold.
            _killHeldSinceMs ??= now;
            if (now - _killHeldSinceMs.Value >= KillComboHoldMs)
            {
                FailLocked("게임패드 Back+Start — 조이스틱 조종을 해제했습니다.");
                return;
            }
        }
        else
        {
            _killHeldSinceMs = null;
        }

        var channels = JoystickMapping.BuildOverride(pad, _activeConfig, _map, _ranges);

        // 스로틀 램프: 값이 0(해제)이 아닌 경우만 대상.
        int thIdx = _map.Throttle - 1;
        // A channel value of 0 means "release this channel" and is passed through untouched. The
        // ramp only shapes a real PWM value.
        if (_rampStart is { } rs && channels[thIdx] != 0)
        {
            channels[thIdx] = JoystickMapping.RampToward(rs, channels[thIdx],
                now - _enabledAtMs, ThrottleRampMs);
            // Once 1000ms have passed since enabling, the ramp start is dropped and later ticks
            // send the stick value directly.
            if (now - _enabledAtMs >= ThrottleRampMs) _rampStart = null;
        }

        _mav.SendRcChannelsOverride(channels, _targetSys, _targetComp);

        lock (_echoLock) _echo.RecordCommand(now, channels);
        lock (_sampleLock) { _lastSample = pad; _lastChannels = channels; }
    }

    // _sendLock을 쥔 송신 스레드에서 호출된다 — Enabled 변경과 알림은 UI 스레드로 넘긴다.
    private void FailLocked(string message)
    {
        BeginReleaseLocked();
        // This runs on the timer thread while _sendLock is held. Setting Enabled directly would
        // run StopControl, which takes _sendLock and touches UI properties, so both are posted to
        // the UI thread instead.
        Dispatcher.UIThread.Post(() =>
        {
            Enabled = false;
            Notice?.Invoke(message);
        });
    }

    // ─── 기체 피드백(에코) — MAVLink 수신 스레드에서 들어온다 ───

    private void OnPacketReceived(MAVLinkMessage packet)
    {
        // Message id 65 is RC_CHANNELS. Echoes from systems other than the link's current target
        // are dropped before they reach the shared buffer.
        if (packet.msgid != 65   // RC_CHANNELS
            || packet.sysid != _mav.TargetSystemId
            || packet.data is not mavlink_rc_channels_t rc) return;

        ushort[] ch =
        [
            rc.chan1_raw, rc.chan2_raw, rc.chan3_raw, rc.chan4_raw, rc.chan5_raw, rc.chan6_raw, rc.chan7_raw, rc.chan8_raw,
            rc.chan9_raw, rc.chan10_raw, rc.chan11_raw, rc.chan12_raw, rc.chan13_raw, rc.chan14_raw, rc.chan15_raw, rc.chan16_raw
        ];
        long now = Environment.TickCount64;
        // The buffer array itself is the lock, so the copy, timestamp and sysid always change
        // together for VehicleRcFor.
        lock (_vehicleRc)
        {
            Array.Copy(ch, _vehicleRc, ch.Length);
            _vehicleRcAtMs = now;
            _vehicleRcSys = packet.sysid;
        }

        // 켜져 있고 제어 대상 기체가 보낸 것만 에코 판정에 쓴다.
        if (!_active || packet.sysid != _targetSys) return;
        bool ignored;
        lock (_echoLock) ignored = _echo.OnVehicleChannels(now, ch);
        if (ignored) Dispatcher.UIThread.Post(() => Notice?.Invoke(
            "⚠ 기체가 조이스틱 RC 오버라이드를 따르지 않습니다. SYSID_MYGCS(=255), RC_OVERRIDE_TIME(0이면 무시), RC_OPTIONS(오버라이드 무시 비트)를 확인하세요."));
    }

    // ─── UI 반영(~100ms) ───

    private ushort VehicleRcFor(byte sysId, int channel)
    {
        lock (_vehicleRc)
        {
            // A stored echo from another system, or one older than 3000ms, reads as 0, so the
            // enable check sees "no echo" rather than a stale throttle.
            if (_vehicleRcSys != sysId
                || Environment.TickCount64 - _vehicleRcAtMs > VehicleRcStaleMs)
                return 0;
            return _vehicleRc[channel - 1];
        }
    }

    private void ReflectToUi()
    {
        GamepadState pad;
        ushort[] channels;
        lock (_sampleLock) { pad = _lastSample; channels = _lastChannels; }

        IsGamepadConnected = pad.Connected;
        LeftX = pad.LeftStickX;
        LeftY = pad.LeftStickY;
        RightX = pad.RightStickX;
        RightY = pad.RightStickY;
        LeftTrigger = pad.LeftTrigger;
        RightTrigger = pad.RightTrigger;

        // _map is read without _sendLock. It only changes in StartControl, together with
        // _lastChannels being reset, and both map indices are 1-based.
        var map = _map;
        RollOut = channels[map.Roll - 1];
        PitchOut = channels[map.Pitch - 1];
        ThrottleOut = channels[map.Throttle - 1];
        YawOut = channels[map.Yaw - 1];
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so that any SendTick already scheduled returns before it touches
        // the service.
        _disposed = true;
        _mav.PacketReceived -= OnPacketReceived;
        _uiTimer?.Stop();
        _sendTimer?.Dispose();
        _sendTimer = null;
    }
}
