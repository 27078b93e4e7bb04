/*
 * Runs two accelerometer calibration flows from one card over MAVLink. The six-sided flow sends
 * PREFLIGHT_CALIBRATION with param5=1 and then reacts to position requests fed into
 * HandleAccelCalPosition. Each requested pose waits for the user's confirm, which echoes
 * DO_ACCELCAL_VEHICLE_POS back, until a SUCCESS or FAILED position or a matching status text ends
 * the run through AccelCalFinish. The simple flow sends param5=4 and ends on
 * HandleSimpleAccelCalAck or on its own timer. Each flow has a one-shot DispatcherTimer watchdog,
 * and a run counter plus ResetAccelCal make late replies to a cancelled or disconnected run
 * harmless.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using GcsX.Views;
using MAVLink;

namespace GcsX.ViewModels;

/// <summary>
/// 6면 가속도계 캘리브레이션과 간편(수평 기준) 캘리브레이션을 담당하는 카드.
/// 6면(PREFLIGHT_CALIBRATION param5=1)은 펌웨어가 진행하며, 기체를 어느 자세에 둬야 하는지를
/// ACCELCAL_VEHICLE_POS로 안내한다.
/// </summary>
public partial class AccelCalibCardViewModel : CardViewModelBase
{
    /// <summary>
    /// True from StartAccelCal until AccelCalFinish or ResetAccelCal. Most six-sided handlers
    /// return early when it is false, and both start commands refuse to run while either flow is
    /// active.
    /// </summary>
    [ObservableProperty]
    private bool _isAccelCalRunning;

    // 간편 캘리브레이션 전용 상태 — 6면 경로의 IsAccelCalRunning과 분리해
    // 어느 한쪽 종료가 다른 한쪽을 건드리지 않도록 한다.
    [ObservableProperty]
    private bool _isSimpleCalRunning;

    [ObservableProperty]
    private bool _accelCalAwaitingPosition; // 현재 자세에서 "위치 확정" 버튼을 누르기를 기다리는 중

    [ObservableProperty]
    private bool _accelCalSucceeded;

    [ObservableProperty]
    private bool _accelCalFailed;

    /// <summary>
    /// Holds the raw position value from HandleAccelCalPosition, so each AccelStepIs* flag,
    /// refreshed by the attributes below, matches one pose. AccelCalFinish sets it to 6 on success.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccelStepIsLevel))]
    [NotifyPropertyChangedFor(nameof(AccelStepIsLeft))]
    [NotifyPropertyChangedFor(nameof(AccelStepIsRight))]
    [NotifyPropertyChangedFor(nameof(AccelStepIsNoseDown))]
    [NotifyPropertyChangedFor(nameof(AccelStepIsNoseUp))]
    [NotifyPropertyChangedFor(nameof(AccelStepIsBack))]
    private int _accelCalStep; // 0 = 미시작, 1~6 = 현재 자세 단계

    /// <summary>
    /// The six-sided watchdog measures one silent interval of this length. It is armed at start and
    /// after each confirmed pose, and it is stopped while the card waits for the user.
    /// </summary>
    private const int AccelCalTimeoutSeconds = 30;
    private DispatcherTimer? _accelWatchdog;
    /// <summary>
    /// Incremented by every start and every reset. StartAccelCal compares its captured copy after
    /// awaiting the ACK, so a reply that belongs to an older run changes nothing.
    /// </summary>
    private int _accelRunId;
    /// <summary>
    /// Last status text from the vehicle. It is cleared per run and appended to a rejected start's
    /// message so the user sees the vehicle's own reason.
    /// </summary>
    private string? _lastAccelVehicleText;

    /// <summary>
    /// Shorter limit for the simple flow, which waits for a single ACK. Its timer is rebuilt on
    /// every arm rather than reused.
    /// </summary>
    private const int SimpleCalTimeoutSeconds = 15;
    private DispatcherTimer? _simpleWatchdog;

    public bool AccelStepIsLevel => AccelCalStep == 1;
    public bool AccelStepIsLeft => AccelCalStep == 2;
    public bool AccelStepIsRight => AccelCalStep == 3;
    public bool AccelStepIsNoseDown => AccelCalStep == 4;
    public bool AccelStepIsNoseUp => AccelCalStep == 5;
    public bool AccelStepIsBack => AccelCalStep == 6;
    public override string Title => "Accelerometer Calibration";
    public override string Description => "Calibrate accelerometer offsets in multiple directions.";
    public override string Icon => "📐";

    [ObservableProperty]
    private string _accelCalInstruction = "";

    [ObservableProperty]
    private string _accelCalPositionLabel = "";

    [ObservableProperty]
    private string _accelCalStatus = "준비됨. '시작'을 눌러 진행하세요.";

    /// <summary>
    /// Pose last requested by the vehicle. ConfirmAccelPosition echoes it back, so the confirm
    /// names the pose the vehicle asked for.
    /// </summary>
    private ACCELCAL_VEHICLE_POS _pendingAccelPos = ACCELCAL_VEHICLE_POS.LEVEL;

    public AccelCalibCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
    {
        // Only disconnects matter here. The handler ignores connects and posts its work to the UI
        // thread.
        mainViewModel.MavLinkService.ConnectionStateChanged += OnConnectionStateChanged;
    }

    /// <summary>ACK나 다음 자세 안내가 오지 않을 때 카드가 무한히 대기하지 않도록 감시 타이머를 다시 건다.</summary>
    private void ArmAccelWatchdog()
    {
        // The timer is created on first use and then reused. Calling Stop before Start restarts
        // the full interval instead of keeping the time already elapsed.
        _accelWatchdog ??= CreateAccelWatchdog();
        _accelWatchdog.Stop();
        _accelWatchdog.Start();
    }

    private DispatcherTimer CreateAccelWatchdog()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(AccelCalTimeoutSeconds) };
        timer.Tick += (_, _) =>
        {
            // 한 번만 잰다 — 기다리는 중이거나 이미 끝난 뒤에 시간이 흐르는 것은 정상이다.
            timer.Stop();
            // A tick that fires after the run has ended, for example after a reset, is dropped.
            if (!IsAccelCalRunning) return;
            AccelCalFinish(false,
                $"기체 응답이 {AccelCalTimeoutSeconds}초 동안 없었습니다. 연결 상태를 확인하세요." + AccelCalStillRunningOnVehicle);
        };
        return timer;
    }

    private void StopAccelWatchdog()
    {
        _accelWatchdog?.Stop();
    }

    [RelayCommand]
    public async Task StartAccelCal()
    {
        // A second start is ignored rather than queued if either flow is running or the link is
        // down.
        if (!MainViewModel.IsConnected || IsAccelCalRunning || IsSimpleCalRunning) return;

        AccelCalSucceeded = false;
        AccelCalFailed = false;
        AccelCalAwaitingPosition = false;
        AccelCalStep = 0;
        AccelCalInstruction = "기체를 평평한 곳에 두고 잠시 기다리세요...";
        AccelCalPositionLabel = "";
        AccelCalStatus = "캘리브레이션을 시작하는 중...";
        IsAccelCalRunning = true;

        // Captured before the await. ResetAccelCal or a newer start changes _accelRunId, and the
        // check after the await detects that.
        var run = ++_accelRunId;
        _lastAccelVehicleText = null;
        ArmAccelWatchdog();

        var ack = await MainViewModel.MavLinkService.SendCommandLongAckAsync(
            (ushort)MAV_CMD.PREFLIGHT_CALIBRATION, 0, 0, 0, 0, 1, 0, 0, 8000, 1);
        if (run != _accelRunId || !IsAccelCalRunning) return;
        // A null result and ACCEPTED both return with the run still active, so position messages
        // or the watchdog decide the outcome from here. Only an explicit rejection becomes a
        // failure below.
        if (ack is null || ack == MAV_RESULT.ACCEPTED) return;

        // The chosen reason gets the vehicle text in quotes if one arrived during this run, then a
        // final period. An unlisted code prints its enum name.
        string failure = ack switch
        {
            MAV_RESULT.FAILED => "기체가 거부했습니다 — 시동이 걸려 있거나, 시작 전 자이로 보정이 실패했습니다(기체를 움직이지 마세요)",
            MAV_RESULT.TEMPORARILY_REJECTED => "기체가 지금은 거부했습니다 — 다른 캘리브레이션이 진행 중일 수 있습니다",
            MAV_RESULT.UNSUPPORTED => "이 펌웨어는 6면 가속도계 캘리브레이션을 지원하지 않습니다",
            _ => $"기체가 거부했습니다 ({ack})",
        } + (string.IsNullOrEmpty(_lastAccelVehicleText) ? "" : $" — 기체 메시지: \"{_lastAccelVehicleText}\"") + ".";
        AccelCalFinish(false, failure);
    }

    /// <summary>
    /// 간편 가속도계 캘리브레이션(PREFLIGHT_CALIBRATION param5=4).
    /// 현재 자세를 수평으로 간주해 오프셋을 잡으며, 적용하려면 완료 후 기체를 재부팅해야 한다.
    /// </summary>
    [RelayCommand]
    private async Task StartSimpleAccelCalAsync()
    {
        if (!MainViewModel.IsConnected || IsAccelCalRunning || IsSimpleCalRunning) return;
        // With no confirmation dialog available the command does nothing, and a declined dialog
        // also leaves all state untouched.
        var confirm = MainViewModel.ShowConfirmAsync;
        if (confirm is null) return;
        if (!await confirm(
            "간편 가속도계 캘리브레이션",
            "기체를 수평인 곳에 두고 움직이지 않게 하십시오.\n\n" +
            "현재 자세를 수평으로 간주해 오프셋을 잡습니다. 기울어진 곳에서 실행하면 그 기울기가 수평으로 기억되어 비행 중 한쪽으로 흐릅니다.\n\n" +
            "계속할까요?",
            "실행")) return;

        AccelCalSucceeded = false;
        AccelCalFailed = false;
        IsSimpleCalRunning = true;
        AccelCalStatus = "간편 캘리브레이션 실행 중... 기체를 움직이지 마세요.";

        // param5=4 = 간편 가속도계 캘리브레이션.
        MainViewModel.MavLinkService.SendCommandLong(
            (ushort)MAV_CMD.PREFLIGHT_CALIBRATION,
            0, 0, 0, 0,
            4, 0, 0);
        // The command is sent without awaiting an ACK. The outcome comes through
        // HandleSimpleAccelCalAck, and this timer fails the run if no ACK arrives within
        // SimpleCalTimeoutSeconds.
        ArmSimpleWatchdog();
    }

    private void ArmSimpleWatchdog()
    {
        // Dropping the previous timer first keeps at most one simple watchdog alive, since each
        // arm allocates a fresh instance.
        StopSimpleWatchdog();
        _simpleWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(SimpleCalTimeoutSeconds) };
        _simpleWatchdog.Tick += (_, _) =>
        {
            // Stopping and clearing first makes the timer one-shot. The running check then ignores
            // a tick that lands after an ACK already ended the run.
            StopSimpleWatchdog();
            if (!IsSimpleCalRunning) return;
            IsSimpleCalRunning = false;
            AccelCalFailed = true;
            AccelCalStatus = $"기체가 {SimpleCalTimeoutSeconds}초 안에 응답하지 않았습니다. 연결과 펌웨어를 확인하십시오.";
        };
        _simpleWatchdog.Start();
    }

    private void StopSimpleWatchdog()
    {
        _simpleWatchdog?.Stop();
        // Clearing the field lets ArmSimpleWatchdog, the tick handler and ResetAccelCal call this
        // repeatedly without effect.
        _simpleWatchdog = null;
    }

    // 간편 캘리브레이션에 대한 COMMAND_ACK 결과를 반영한다.
    public void HandleSimpleAccelCalAck(MAV_RESULT result)
    {
        // ACKs that arrive when no simple run is active, including ones after a timeout or a
        // reset, are ignored.
        if (!IsSimpleCalRunning) return;
        StopSimpleWatchdog();
        IsSimpleCalRunning = false;
        if (result == MAV_RESULT.ACCEPTED)
        {
            AccelCalSucceeded = true;
            AccelCalStatus = "간편 캘리브레이션 완료. 기체를 재부팅해야 적용됩니다.";
            return;
        }
        AccelCalFailed = true;
        AccelCalStatus = result switch
        {
            MAV_RESULT.TEMPORARILY_REJECTED => "기체가 지금은 거부했습니다. 시동이 걸려 있거나 다른 캘리브레이션이 진행 중일 수 있습니다.",
            MAV_RESULT.UNSUPPORTED => "이 펌웨어는 간편 캘리브레이션을 지원하지 않습니다. 6면 캘리브레이션을 사용하십시오.",
            MAV_RESULT.FAILED => "기체가 실패로 응답했습니다. 수평인 곳에서 움직이지 않게 두고 다시 시도하십시오.",
            _ => $"기체가 거부했습니다 ({result}).",
        };
    }

    [RelayCommand]
    private void ConfirmAccelPosition()
    {
        // Guards against double presses: the awaiting flag is cleared right after sending, so a
        // second press before the next pose request sends nothing.
        if (!IsAccelCalRunning || !AccelCalAwaitingPosition) return;

        // 현재 자세가 준비되었음을 기체에 알린다.
        MainViewModel.MavLinkService.SendCommandLong(
            (ushort)MAV_CMD.DO_ACCELCAL_VEHICLE_POS, (int)_pendingAccelPos, 0, 0, 0, 0, 0, 0);

        AccelCalAwaitingPosition = false;
        AccelCalInstruction = "데이터 수집 중... 기체를 움직이지 마세요.";
        AccelCalStatus = $"{AccelCalStep}/6 위치 수집 완료. 다음 안내를 기다리는 중...";
        // The watchdog was stopped while the user positioned the vehicle. It restarts now because
        // the next message should come from the vehicle.
        ArmAccelWatchdog();
    }

    [RelayCommand]
    private void CancelAccelCal()
    {
        // Cancel only clears local state and invalidates the current run id. No command is sent,
        // which is why the status warns that the vehicle may still be waiting.
        ResetAccelCal();
        AccelCalStatus = "캘리브레이션을 취소했습니다." + AccelCalStillRunningOnVehicle;
    }

    private void OnConnectionStateChanged(bool connected)
    {
        if (connected) return;
        // 상태 변경은 UI 스레드에서 한다.
        Dispatcher.UIThread.Post(() =>
        {
            // 캘리브레이션이 "실행 중"이던 시점을 먼저 포착한다 — ResetAccelCal이 이 플래그들을 끈다.
            bool wasRunning = IsAccelCalRunning;
            // If neither flow is running, a disconnect changes nothing, so an earlier success or
            // failure stays visible.
            if (!wasRunning && !IsSimpleCalRunning) return;

            ResetAccelCal();
            // Set after the reset, which clears it, so the failure stays shown.
            AccelCalFailed = true;
            // 6면 경로를 돌리던 중 끊겼다면 기체 쪽은 계속 대기 중일 수 있음을 알린다.
            AccelCalStatus = "연결이 끊겨 캘리브레이션을 중단했습니다."
                + (wasRunning ? AccelCalStillRunningOnVehicle : "");
        });
    }

    public void ResetAccelCal()
    {
        _accelRunId++; // 늦게 도착한 시작 ACK가 방금 끝난 실행을 건드리지 않게 한다
        StopAccelWatchdog();
        StopSimpleWatchdog();
        IsSimpleCalRunning = false;
        IsAccelCalRunning = false;
        AccelCalAwaitingPosition = false;
        AccelCalSucceeded = false;
        AccelCalFailed = false;
        AccelCalStep = 0;
        AccelCalInstruction = "";
        AccelCalPositionLabel = "";
    }

    /// <summary>
    /// Appended only to the six-sided flow's timeout, cancel and disconnect messages.
    /// </summary>
    private const string AccelCalStillRunningOnVehicle =
        " 기체 쪽 캘리브레이션은 GCS에서 중단할 수 없어 계속 대기 중입니다 —"
        + " 기체를 재부팅하거나, 다시 '시작'하면 기체가 멈춘 단계부터 이어집니다.";

    /// <summary>기체가 보낸 상태 텍스트를 기억하고, 성공/실패 문구가 들어 있으면 캘리브레이션을 끝낸다.</summary>
    public void HandleAccelCalStatusText(string text)
    {
        // Stored before matching, even with no run active, so StartAccelCal can quote it if the
        // start is rejected.
        _lastAccelVehicleText = text;
        string lower = text.ToLowerInvariant();
        // Success is tested first, so a line containing accel, success and fail counts as success.
        // Example: "Accel calibration successful" lowercases to a string containing "calibration
        // successful" and finishes the run as a success.
        if (lower.Contains("calibration successful") || (lower.Contains("accel") && lower.Contains("success")))
        {
            AccelCalFinish(true);
            return;
        }
        if (lower.Contains("calibration failed") || (lower.Contains("accel") && lower.Contains("fail")))
        {
            AccelCalFinish(false);
        }
    }

    /// <summary>
    /// 기체가 지정한 다음 자세를 받아 "위치 확정" 대기 상태로 전환한다.
    /// SUCCESS/FAILED 값이면 캘리브레이션을 끝낸다.
    /// </summary>
    public void HandleAccelCalPosition(int posVal)
    {
        // Position messages that arrive outside a six-sided run are ignored.
        if (!IsAccelCalRunning) return;
        if (posVal == (int)ACCELCAL_VEHICLE_POS.SUCCESS)
        {
            AccelCalFinish(true);
            return;
        }
        if (posVal == (int)ACCELCAL_VEHICLE_POS.FAILED)
        {
            AccelCalFinish(false);
            return;
        }
        // Any value other than SUCCESS, FAILED or LEVEL through BACK leaves the state unchanged,
        // so the step indicators stay within their six cases.
        if (posVal < (int)ACCELCAL_VEHICLE_POS.LEVEL || posVal > (int)ACCELCAL_VEHICLE_POS.BACK)
            return; // 알 수 없는 값은 받아들이지 않음

        var pos = (ACCELCAL_VEHICLE_POS)posVal;
        _pendingAccelPos = pos;
        // Example: posVal 3 selects RIGHT and sets AccelCalStep to 3, so AccelStepIsRight turns
        // true and the status reads 3/6.
        AccelCalStep = posVal;
        AccelCalAwaitingPosition = true;
        AccelCalInstruction = GetAccelPosInstruction(pos);
        AccelCalPositionLabel = GetAccelPosLabel(pos);
        AccelCalStatus = $"{posVal}/6 단계 — 기체를 위치시킨 뒤 '위치 확정'을 누르세요.";
        // The wait for the user has no time limit here. ConfirmAccelPosition re-arms the watchdog.
        StopAccelWatchdog();
        TtsService.Instance.SpeakAsync(GetAccelPosInstruction(pos));
    }

    /// <param name="failureReason">success=false일 때 상태 표시에 보여줄 원인. null이면 기본 문구를 쓴다.</param>
    private void AccelCalFinish(bool success, string? failureReason = null)
    {
        // Shared end point for success or failure positions and texts, rejected starts and the
        // six-sided watchdog. It leaves the simple-flow flag alone.
        StopAccelWatchdog();
        AccelCalAwaitingPosition = false;
        IsAccelCalRunning = false;
        if (success)
        {
            // The step is forced to 6 on success, whatever step was current, so the final pose
            // shows as reached.
            AccelCalStep = 6;
            AccelCalSucceeded = true;
            AccelCalInstruction = "캘리브레이션 완료!";
            AccelCalPositionLabel = "✅";
            AccelCalStatus = "가속도계 캘리브레이션이 성공적으로 완료되었습니다. 적용하려면 기체를 재부팅하세요 (재부팅 전에는 시동이 거부됩니다).";
            TtsService.Instance.SpeakAsync("가속도계 캘리브레이션 성공");
        }
        else
        {
            AccelCalFailed = true;
            AccelCalInstruction = "캘리브레이션 실패";
            AccelCalPositionLabel = "❌";
            AccelCalStatus = failureReason
                ?? "캘리브레이션에 실패했습니다. 기체를 안정적으로 놓고 다시 시도하세요.";
            TtsService.Instance.SpeakAsync("가속도계 캘리브레이션 실패");
        }
    }

    /// <summary>
    /// Unknown poses map to an empty label. HandleAccelCalPosition only passes LEVEL through BACK.
    /// </summary>
    private static string GetAccelPosLabel(ACCELCAL_VEHICLE_POS pos) => pos switch
    {
        ACCELCAL_VEHICLE_POS.LEVEL => "수평 (LEVEL)",
        ACCELCAL_VEHICLE_POS.LEFT => "좌측면 (LEFT)",
        ACCELCAL_VEHICLE_POS.RIGHT => "우측면 (RIGHT)",
        ACCELCAL_VEHICLE_POS.NOSEDOWN => "기수 아래 (NOSE DOWN)",
        ACCELCAL_VEHICLE_POS.NOSEUP => "기수 위 (NOSE UP)",
        ACCELCAL_VEHICLE_POS.BACK => "뒤집기 (BACK)",
        _ => "",
    };

    [SuppressMessage("Style", "IDE0072:멤버를 추가하여 switch 식을 완성합니다.", Justification = "<보류 중>")]
    private static string GetAccelPosInstruction(ACCELCAL_VEHICLE_POS pos) => pos switch
    {
        ACCELCAL_VEHICLE_POS.LEVEL => "기체를 수평으로 평평하게 놓으세요.",
        ACCELCAL_VEHICLE_POS.LEFT => "기체를 왼쪽 면이 바닥을 향하도록 세우세요.",
        ACCELCAL_VEHICLE_POS.RIGHT => "기체를 오른쪽 면이 바닥을 향하도록 세우세요.",
        ACCELCAL_VEHICLE_POS.NOSEDOWN => "기수(앞쪽)를 아래로 향하게 세우세요.",
        ACCELCAL_VEHICLE_POS.NOSEUP => "기수(앞쪽)를 위로 향하게 세우세요.",
        ACCELCAL_VEHICLE_POS.BACK => "기체를 뒤집어 등(윗면)이 바닥을 향하도록 놓으세요.",
        _ => "",
    };

    /// <summary>
    /// Raises a change notification for IsConnected on this card so that bindings read it again.
    /// </summary>
    public void NotifyPropertiesChanged() => OnPropertyChanged("IsConnected");
}
