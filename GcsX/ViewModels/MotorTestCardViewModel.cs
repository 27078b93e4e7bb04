using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using MAVLink;

namespace GcsX.ViewModels;

public partial class MotorTestCardViewModel : CardViewModelBase, IDisposable
{
    [ObservableProperty] private float _throttlePercent = 5.0f;
    [ObservableProperty] private float _durationSeconds = 2.0f;
    [ObservableProperty] private string _className = "Hexa";
    [ObservableProperty] private string _typeName = "DJIX";
    [ObservableProperty] private bool _isSequenceRunning;

    public override string Title => "Motor Test";
    public override string Description => "Perform safe spin tests on individual motors to verify rotation and ordering.";
    public override string Icon => "⚡";

    public ObservableCollection<MotorInfo> Motors { get; } = new();
    public ObservableCollection<MotorMarker> MotorMarkers { get; } = new();

    private const double PreviewCenter = 85.0;   // matches the Canvas at 170px
    private const double PreviewRadius = 54.0;   // outermost motor distance from center
    private const double MotorDiameter = 22.0;

    /// <summary>DO_MOTOR_TEST parameters of the stop command.</summary>
    public const float StopMotorSeq = 1f;
    public const float StopTimeoutSeconds = 0f;
    public const float StopMotorCount = 1f;

    private CancellationTokenSource? _sequenceCts;
    private int _stopGeneration;

    [ObservableProperty] private string _motorPreviewTitle = "";
    public bool HasMotorPreview => MotorMarkers.Count > 0;

    [ObservableProperty] private string _testStatusText = "";

    public MotorTestCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
    {
        StartTelemetry();
        MainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
    }

    /// <summary>Projects the vehicle's motor layout onto the preview canvas.
    /// Stacked motors (coaxial pairs) are disambiguated by lateral offset.
    /// </summary>
    public void UpdateMotorPreview()
    {
        MotorMarkers.Clear();

        // Read the actual frame from vehicle params
        float fc = MainViewModel.Parameters.TryGetValue("FRAME_CLASS", out var f) ? f : 2f; // default to hexa
        float ft = MainViewModel.Parameters.TryGetValue("FRAME_TYPE", out var t) ? t : 13f; // default X

        var (title, layout) = GcsX.Services.MotorLayoutService.GetLayout((int)fc, (int)ft);
        if (layout is null || layout.Count == 0)
        {
            MotorPreviewTitle = "";
            OnPropertyChanged(nameof(HasMotorPreview));
            return;
        }

        double maxExtent = layout.Max(m => Math.Max(Math.Abs(m.Roll), Math.Abs(m.Pitch)));
        // If every motor sits at the centre, scaling by 1 avoids dividing by zero.
        if (maxExtent <= 0) maxExtent = 1.0;

        // Scale so the outermost motor lands on the preview radius
        double scale = PreviewRadius / maxExtent;

        int count = layout.Count;
        var leftX = new double[count];
        var topY = new double[count];
        for (int i = 0; i < count; i++)
        {
            // Subtracting from the centre turns positive Roll into leftward and positive Pitch
            // into upward on the canvas.
            leftX[i] = PreviewCenter - layout[i].Roll * scale;
            topY[i] = PreviewCenter - layout[i].Pitch * scale;
        }

        // Fan out coaxial pairs (stacked motors share a position)
        var groups = new Dictionary<(double Left, double Top), List<int>>();
        for (int i = 0; i < count; i++)
        {
            // Positions are rounded to whole pixels so that coaxial motors with tiny
            // floating-point differences end up in the same group.
            var key = (Math.Round(leftX[i]), Math.Round(topY[i]));
            if (!groups.TryGetValue(key, out var bucket)) groups[key] = bucket = new List<int>();
            bucket.Add(i);
        }
        foreach (var bucket in groups.Values)
        {
            if (bucket.Count < 2) continue;
            for (int k = 0; k < bucket.Count; k++)
            {
                // spread the stacked motors sideways on the 2D canvas
                double side = k - (bucket.Count - 1) / 2.0;
                leftX[bucket[k]] += side * (MotorDiameter + 2);
            }
        }

        var hub = new Point(PreviewCenter, PreviewCenter);
        for (int i = 0; i < count; i++)
        {
            MotorMarkers.Add(new MotorMarker
            {
                Number = layout[i].Number.ToString(),
                Size = MotorDiameter, LeftCanvas = leftX[i] - MotorDiameter / 2, TopCanvas = topY[i] - MotorDiameter / 2,
                ArmStart = hub, ArmEnd = new Point(leftX[i], topY[i]),
                FillBrush = MotorBrush(layout[i].Rotation),
                Rotation = layout[i].Rotation,
            });
        }

        MotorPreviewTitle = title ?? "";
        OnPropertyChanged(nameof(HasMotorPreview));
    }

    public void RefreshMotors()
    {
        Motors.Clear();
        float fc = MainViewModel.Parameters.TryGetValue("FRAME_CLASS", out var f) ? f : 2f;
        float ft = MainViewModel.Parameters.TryGetValue("FRAME_TYPE", out var t) ? t : 13f;

        var (name, layout) = GcsX.Services.MotorLayoutService.GetLayout((int)fc, (int)ft);

        if (layout is not null)
        {
            // The text before the first '·' becomes the class and the text after the last '·'
            // becomes the type. A name without '·' fills both fields.
            ClassName = (name?.Split('·')?.FirstOrDefault()?.Trim()) ?? "Hexa";
            TypeName = (name?.Split('·')?.LastOrDefault()?.Trim()) ?? "DJIX";
            // Motors are listed in test order, which is the motor sequence number sent with
            // DO_MOTOR_TEST, not in motor number.
            foreach (var m in layout.OrderBy(m => m.TestOrder))
            {
                Motors.Add(m);
            }
        }
        else
        {
            ClassName = "Hexa";
            TypeName = "DJIX";
            Motors.Add(new MotorInfo { Number = 1, TestOrder = 1, Rotation = "CCW" });
            Motors.Add(new MotorInfo { Number = 6, TestOrder = 2, Rotation = "CW" });
            Motors.Add(new MotorInfo { Number = 5, TestOrder = 3, Rotation = "CCW" });
            Motors.Add(new MotorInfo { Number = 4, TestOrder = 4, Rotation = "CW" });
            Motors.Add(new MotorInfo { Number = 3, TestOrder = 5, Rotation = "CCW" });
            Motors.Add(new MotorInfo { Number = 2, TestOrder = 6, Rotation = "CW" });
        }
        UpdateMotorPreview();
    }

    public void NotifyPropertiesChanged()
    {
        OnPropertyChanged(nameof(IsConnected));
        StopAllMotorsCommand.NotifyCanExecuteChanged();
        RefreshMotors();
    }

    // How long a start command may still reach the vehicle after it was
    // issued: the retry send window plus the ack round trip (an assumed
    // 1 s while the round trip has not been measured yet).
    private const double StartRetrySendSeconds = 3.0;
    private const double UnmeasuredTransitSeconds = 1.0;

    /// <summary>
    /// Example: with no measured round trip, this is 3 + 1 = 4 s of extra time after the requested
    /// run time.
    /// </summary>
    private double StartRetryLagSeconds =>
        StartRetrySendSeconds
        + (MainViewModel.MavLinkService.CommandAckRoundTripUpperBound?.TotalSeconds ?? UnmeasuredTransitSeconds);

    private bool TestMayBeRunning => DateTime.UtcNow < _testMayRunUntilUtc;
    private double TestSecondsLeft => Math.Max(0, (_testMayRunUntilUtc - DateTime.UtcNow).TotalSeconds);

    private DateTime _testMayRunUntilUtc = DateTime.MinValue;

    [RelayCommand]
    private void TestMotor(object? motorArg)
    {
        // Accepts either a MotorInfo from the list or a raw test order. Anything else gives 0 and
        // is ignored.
        int testOrder = motorArg is MotorInfo m ? m.TestOrder : motorArg is int n ? n : 0;
        if (testOrder <= 0 || RefuseStart()) return;

        SendStart($"모터 {testOrder} 테스트",
            motorSeq: testOrder,
            throttle: ThrottlePercent,
            timeout: DurationSeconds,
            count: 1,
            order: 0,
            runSeconds: DurationSeconds);
    }

    [RelayCommand]
    private async Task TestAllMotors()
    {
        if (RefuseStart()) return;
        int generation = _stopGeneration;
        foreach (var motor in Motors.ToList())
        {
            if (!IsConnected || generation != _stopGeneration) break;
            SendStart("전체 모터 테스트",
                motorSeq: motor.TestOrder,
                throttle: ThrottlePercent,
                timeout: DurationSeconds,
                count: 1,
                order: 0,
                runSeconds: DurationSeconds);
            // Starts are spaced 100 ms apart, so the vehicle receives them one after another
            // rather than in a single burst. The loop stops sending once the link drops or a stop is pressed.
            await Task.Delay(100);
        }
    }

    [RelayCommand(CanExecute = nameof(CanStopAllMotors))]
    private void StopAllMotors()
    {
        _stopGeneration++;
        _sequenceCts?.Cancel();
        IsSequenceRunning = false;
        _ = SendStopAsync("모터 정지");
    }

    private bool CanStopAllMotors() => IsConnected;

    /// <summary>Starts all motors in sequence with a single DO_MOTOR_TEST
    /// (motor count = number of motors) and holds the busy state until the
    /// sequence has played out.
    /// </summary>
    [RelayCommand]
    private async Task TestAllInSequence()
    {
        // A second sequence would swap out _sequenceCts and release the busy state of the first
        // one early.
        if (IsSequenceRunning) return;
        if (RefuseStart()) return;

        int total = Motors.Count;
        if (total == 0) return;
        // Worked example: ArduPilot's sequence mode runs each motor for the timeout, then pauses
        // half a timeout before the next. With 6 motors at 2 s that is 2 × (9 − 0.5) = 17 s, since
        // there is no gap after the last motor.
        double sequenceSeconds = DurationSeconds * (1.5 * total - 0.5);

        IsSequenceRunning = true;
        // Only one token source is kept. A previous one is disposed because its sequence has
        // finished or been cancelled.
        _sequenceCts?.Dispose();
        _sequenceCts = new CancellationTokenSource();
        var ct = _sequenceCts.Token;

        SendStart("순차 모터 테스트",
            motorSeq: 1,
            throttle: ThrottlePercent,
            timeout: DurationSeconds,
            count: total,
            order: 0,
            runSeconds: sequenceSeconds);

        try
        {
            // Hold the busy state until the sequence (plus the start
            // command's own retry lag) has played out.
            var remaining = _testMayRunUntilUtc - DateTime.UtcNow;
            if (remaining > TimeSpan.Zero)
                await Task.Delay(remaining, ct);
        }
        catch (TaskCanceledException) { }
        finally
        {
            IsSequenceRunning = false;
        }
    }

    /// <summary>Upper limit accepted for MOT_SPIN_ARM.</summary>
    private const float SpinArmMax = 0.20f;
    /// <summary>Upper limit accepted for MOT_SPIN_MIN.</summary>
    private const float SpinMinMax = 0.25f;

    /// <summary>Writes the throttle slider (0–100 %) to MOT_SPIN_ARM after a
    /// confirmation; the value is checked against the limits above and
    /// the write is verified.</summary>
    [RelayCommand]
    private Task SetMotorSpinArm() => WriteSpinParamAsync("MOT_SPIN_ARM");

    [RelayCommand]
    private Task SetMotorSpinMin() => WriteSpinParamAsync("MOT_SPIN_MIN");

    private async Task WriteSpinParamAsync(string name)
    {
        if (!IsConnected) { TestStatusText = "기체에 연결되어 있지 않습니다."; return; }

        bool isArm = name == "MOT_SPIN_ARM";
        // The slider percent is rounded to a whole percent and then turned into a fraction. For
        // example, 7.6 % becomes 8 and is written as 0.08.
        float value = MathF.Round(ThrottlePercent) / 100f;
        float cap = isArm ? SpinArmMax : SpinMinMax;
        var parameters = MainViewModel.Parameters;
        // The value is not written until the current value has been downloaded. Without it,
        // neither the confirmation dialog nor the failure message could show the value it
        // replaces.
        if (!parameters.TryGetValue(name, out float current))
        {
            TestStatusText = $"{name}: 기체 파라미터를 아직 받지 못했습니다. 파라미터 다운로드 후 다시 시도하세요.";
            return;
        }
        if (value < 0f || value > cap)
        {
            TestStatusText = $"{name} {value:0.00}은(는) 허용 범위(0–{cap:0.00}, 스로틀 0–{cap * 100:0}%)를 벗어나 쓰지 않았습니다.";
            return;
        }
        // Keep the ordering the firmware enforces.
        if (isArm && parameters.TryGetValue("MOT_SPIN_MIN", out float minForArm) && value > minForArm)
        {
            TestStatusText = $"MOT_SPIN_ARM {value:0.00}이(가) MOT_SPIN_MIN({minForArm:0.00})보다 커서 쓰지 않았습니다 — 기체가 시동 전 점검에서 거부합니다.";
            return;
        }
        if (!isArm && parameters.TryGetValue("MOT_SPIN_ARM", out float armForMin) && value < armForMin)
        {
            TestStatusText = $"MOT_SPIN_MIN {value:0.00}이(가) MOT_SPIN_ARM({armForMin:0.00})보다 작아서 쓰지 않았습니다 — 기체가 시동 전 점검에서 거부합니다.";
            return;
        }

        var confirm = MainViewModel.ShowConfirmAsync;
        if (confirm is null) { TestStatusText = "확인 창을 표시할 수 없어 쓰지 않았습니다."; return; }
        string meaning = isArm ? "시동 후 지상 공회전 출력" : "비행 중 최소 출력";
        bool ok = await confirm(
            $"{name} 변경",
            $"{name} ({meaning})\n\n현재 값: {current:0.00}\n새 값: {value:0.00}  (스로틀 {value * 100:0}%)\n\n기체에 쓰시겠습니까?",
            "쓰기");
        // The link may drop while the dialog is open, so connection is checked again before
        // writing.
        if (!ok || !IsConnected) return;

        var failures = await MainViewModel.WriteParametersVerifiedAsync(new[] { (name, value) });
        TestStatusText = failures.Count == 0
            ? $"{name} = {value:0.00} 기체에 저장 확인됨."
            : $"{name} 쓰기 실패 — 기체가 값을 확인해 주지 않았습니다. 값은 {current:0.00} 그대로입니다.";
    }

    /// <summary>Headless stop (no await): usable when the window is gone.
    /// Must be fired while the transport is still open.</summary>
    public static void SendStopNow(MavLinkService mav)
        => mav.SendCommandLong(MavCmd.DO_MOTOR_TEST,
            StopMotorSeq, 0, 0, StopTimeoutSeconds, StopMotorCount, 0, 0);

    /// <summary>Refuses a start when the aircraft would visibly reject it
    /// (shows the reason in the status text), so no doomed command goes out.
    /// A test still in flight overrides the vehicle's arm state.</summary>
    private string? StartRefusal()
    {
        if (!IsConnected) return "기체에 연결되어 있지 않습니다.";
        if (MainViewModel.IsVehicleControlBlocked) return "로그 재생 중에는 모터 테스트를 할 수 없습니다.";
        // While a test may be running, the vehicle can report itself armed because of the test.
        // Refusing then would block re-sending or starting the next motor in the sequence.
        if (MainViewModel.IsArmed && !TestMayBeRunning) return "기체에 시동이 걸려 있어 모터 테스트를 거부합니다. 먼저 시동을 끄세요(Disarm).";

        uint present, enabled;
        lock (_telemetryGate)
        {
            present = _sensorsPresent;
            enabled = _sensorsEnabled;
        }
        // Motor outputs present but not enabled: the safety switch is engaged
        // and the vehicle rejects every motor test, so tell the pilot how to clear it.
        if ((present & 0x8000u) != 0 && (enabled & 0x8000u) == 0)
            return "안전 스위치가 잠겨 있습니다(Safety switch) — 기체가 모터 테스트를 거부합니다. 안전 스위치를 길게 눌러 해제한 뒤 다시 시도하세요.";
        return null;
    }

    /// <summary>Manual-start gate: refuses and explains instead of sending a
    /// command that cannot be accepted. Returns true when refused.</summary>
    private bool RefuseStart()
    {
        string? reason = StartRefusal();
        if (reason is null) return false;
        TestStatusText = reason;
        return true;
    }

    /// <summary>Sends a DO_MOTOR_TEST, extends the window in which a test may
    /// be running (retry lag included), then reports the outcome.</summary>
    private void SendStart(string label, float motorSeq, float throttle,
        float timeout, float count, float order, double runSeconds)
    {
        // The window only grows, never shrinks, so an overlapping shorter start cannot hide a
        // longer test that is still running. Retry lag is added because a resent start may reach
        // the vehicle late and restart the test.
        var until = DateTime.UtcNow.AddSeconds(StartRetryLagSeconds + runSeconds);
        if (until > _testMayRunUntilUtc) _testMayRunUntilUtc = until;

        var ack = MainViewModel.SendCommandInOrderAsync(
            MavCmd.DO_MOTOR_TEST,
            motorSeq, 0, throttle, timeout, count, order, 0);
        _ = ReportStartAsync(ack, label);
    }

    /// <summary>Reports the outcome of a start send; an accepted start is not
    /// reported once the test window has already closed.</summary>
    private async Task ReportStartAsync(Task<MainViewModel.CommandAckOutcome> ack, string label)
    {
        var outcome = await ack;
        // If a stop already closed the window, a late ACCEPTED start would only confuse the pilot,
        // so it is dropped. Failures are still shown.
        if (!TestMayBeRunning && outcome.Result == MAV_RESULT.ACCEPTED) return;

        var text = MainViewModel.DescribeCommandOutcome(outcome, label);
        // FAILED alone says little, so point the pilot at the vehicle's messages.
        if (outcome.Result == MAV_RESULT.FAILED)
            text += " — 기체 메시지(Safety switch / RC not calibrated / vehicle not landed)를 확인하세요.";
        TestStatusText = text;
    }

    /// <summary>Sends the stop command; a missing ack means the test may
    /// still be running, so it is reported hard. Returns true when the
    /// vehicle answered.</summary>
    private async Task<bool> SendStopAsync(string label)
    {
        if (!IsConnected)
        {
            // The stop could not be sent, so the pilot is told the longest time the test may keep
            // running.
            TestStatusText = TestMayBeRunning
                ? $"⚠ 연결되어 있지 않아 정지 명령을 보낼 수 없습니다 — 모터 테스트가 최대 {Math.Ceiling(TestSecondsLeft):F0}초 더 계속될 수 있습니다."
                : "기체에 연결되어 있지 않습니다.";
            return false;
        }

        var outcome = await MainViewModel.SendCommandInOrderAsync(
            MavCmd.DO_MOTOR_TEST,
            StopMotorSeq, 0, 0, StopTimeoutSeconds, StopMotorCount, 0, 0);

        if (outcome.Result is null)
        {
            TestStatusText = TestMayBeRunning
                ? $"⚠ {label}: 정지 명령에 응답이 없습니다 — 모터 테스트가 최대 {Math.Ceiling(TestSecondsLeft):F0}초 더 계속될 수 있습니다. 다시 누르거나 배터리를 분리하세요."
                : $"{label}: 정지 명령에 응답이 없습니다 (No COMMAND_ACK).";
            return false;
        }

        // Any answer, even a rejection meaning no test is running, shows the vehicle has heard the
        // stop. Only a missing ack keeps the test window open.
        _testMayRunUntilUtc = DateTime.MinValue;
        TestStatusText = outcome.Result == MAV_RESULT.ACCEPTED
            ? $"{label} — 기체가 모든 모터 출력을 최소로 내리고 시동을 해제했습니다."
            : $"{label} — 기체에 진행 중인 모터 테스트가 없습니다 ({outcome.Result}).";
        return true;
    }

    /// <summary>Stops a running test before the link closes, waiting at most
    /// 2 s for the stop to complete.</summary>
    public async Task StopBeforeDisconnectAsync()
    {
        // Nothing is sent unless a test may be running. The 2 s cap keeps an unanswered stop from
        // holding up the disconnect.
        if (!TestMayBeRunning || !IsConnected) return;
        _stopGeneration++;
        _sequenceCts?.Cancel();
        // Whichever finishes first ends the wait. A stop that is still pending keeps running in
        // the background.
        await Task.WhenAny(
            SendStopAsync("연결 해제 전 모터 테스트 정지"),
            Task.Delay(TimeSpan.FromSeconds(2)));
    }

    /// <summary>Latest telemetry snapshot, handed from the receive thread to the UI.</summary>
    private readonly object _telemetryGate = new();
    private TelemetryData _latestTelemetry;
    private bool _hasPendingTelemetry;
    private DispatcherTimer? _telemetryTimer;

    /// <summary>Sensor bitmasks from the latest SYS_STATUS; 0 = none seen yet.</summary>
    private uint _sensorsPresent;
    private uint _sensorsEnabled;

    private void OnTelemetryReceived(TelemetryData snapshot)
    {
        lock (_telemetryGate)
        {
            _latestTelemetry = snapshot;
            _hasPendingTelemetry = true;
            _sensorsPresent = snapshot.SensorsPresent;
            _sensorsEnabled = snapshot.SensorsEnabled;
        }
        // Without a dispatcher timer, apply directly so updates still arrive
        if (_telemetryTimer is null)
            ApplyLatestTelemetry();
    }

    void ApplyLatestTelemetry()
    {
        TelemetryData snapshot;
        lock (_telemetryGate)
        {
            // Ticks that find no new snapshot do nothing, so the same telemetry is never applied
            // twice.
            if (!_hasPendingTelemetry)
                return;
            snapshot = _latestTelemetry;
            _hasPendingTelemetry = false;
        }

        ApplySpinState(snapshot);
    }

    /// <summary>Marks a motor as spinning when its live servo output is above
    /// the idle floor (MOT_PWM_MIN, or 1000 when unset) plus a 3% margin.</summary>
    private void ApplySpinState(TelemetryData snapshot)
    {
        bool hasMin = MainViewModel.Parameters.TryGetValue("MOT_PWM_MIN", out float minPwm);
        // Example: with MOT_PWM_MIN 1100, a motor counts as spinning above 1133. The 1000 fallback
        // applies only when the stored value is not positive.
        double threshold = (minPwm > 0 ? minPwm : 1000.0) * 1.03; // motor idle floor + 3% margin

        for (int i = 0; i < MotorMarkers.Count; i++)
        {
            var marker = MotorMarkers[i];
            if (!int.TryParse(marker.Number, out int motorNumber)) continue;
            int idx = motorNumber - 1;
            // ServoOutputs is indexed 0–15, so motor numbers outside 1–16 are skipped rather than
            // read out of range.
            if (idx < 0 || idx >= 16) continue;

            ushort pwm = snapshot.ServoOutputs[idx];
            // Without MOT_PWM_MIN downloaded, no motor is ever shown as spinning.
            marker.IsSpinning = hasMin && pwm > threshold;
        }
    }

    private void StartTelemetry()
    {
        if (MainViewModel.MavLinkService is null) return;
        MainViewModel.MavLinkService.TelemetryReceived += OnTelemetryReceived;

        // Only operate DispatcherTimer when an Avalonia UI thread/dispatcher is available
        if (Avalonia.Application.Current is not null && _telemetryTimer is null)
        {
            _telemetryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100),
            };
            _telemetryTimer.Tick += (_, _) => ApplyLatestTelemetry();
            _telemetryTimer.Start();
        }
    }

    private static IBrush MotorBrush(string rotation) => rotation switch
    {
        "CCW" => new SolidColorBrush(Color.Parse("#00FFC2")),
        "CW" => new SolidColorBrush(Color.Parse("#FF4D4D")),
        _ => new SolidColorBrush(Color.Parse("#8E8E9F")),
    };

    protected override void OnActivated()
    {
        RefreshMotors();
    }

    protected override void OnDeactivated()
    {
        // Leaving the card mid-test would leave it running unattended — stop it.
        if (TestMayBeRunning)
            _ = SendStopAsync("화면을 벗어나 모터 테스트를 정지했습니다");
    }

    public void Dispose()
    {
        // Closed over a live test: stop it while the transport is still open.
        if (TestMayBeRunning && MainViewModel.MavLinkService is not null)
            SendStopNow(MainViewModel.MavLinkService);

        MainViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;

        if (MainViewModel.MavLinkService is not null)
            MainViewModel.MavLinkService.TelemetryReceived -= OnTelemetryReceived;
        _telemetryTimer?.Stop();
        _telemetryTimer = null;

        _sequenceCts?.Dispose();
    }

    private void OnMainViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.IsConnected))
            return;
        StopAllMotorsCommand.NotifyCanExecuteChanged();
        // The warning appears only on a disconnect while a test may still be running. Reconnects
        // and idle disconnects only refresh CanExecute.
        if (MainViewModel.IsConnected || !TestMayBeRunning)
            return;
        TestStatusText = $"⚠ 연결이 끊겼습니다 — 모터 테스트가 최대 {Math.Ceiling(TestSecondsLeft):F0}초 더 계속될 수 있습니다. "
            + "테스트 중에는 기체의 스로틀·GCS 페일세이프가 꺼져 있습니다. 프로펠러에서 떨어져 있으세요.";
    }
}
