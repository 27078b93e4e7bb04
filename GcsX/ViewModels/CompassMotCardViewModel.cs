using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Services;
using MAVLink;

namespace GcsX.ViewModels;

/// <summary>
/// ArduPilot CompassMot card: measures how motor throttle and current interfere with the compass.
/// <para>
/// The operator confirms, the vehicle is asked to start the test, and the throttle is then
/// raised from the transmitter. Finish always sends a stop. The vehicle's own STATUSTEXT
/// ("Calibration successful" / "Failed") ends the wait for its verdict early and decides the
/// result text.
/// </para>
/// </summary>
public partial class CompassMotCardViewModel : CardViewModelBase
{
    private const int MaxReadings = 200;

    /// <summary>Seconds without a sample while running before the test is stopped.</summary>
    private const int SampleSilenceSeconds = 5;

    [ObservableProperty]
    private bool _isRunning;

    // Latest values
    [ObservableProperty]
    private double _throttlePercent;

    [ObservableProperty]
    private double _currentA;

    [ObservableProperty]
    private double _interferencePercent;

    [ObservableProperty]
    private double _compX, _compY, _compZ;

    /// <summary>Worst interference percent seen during the run (higher = worse). 0 = not yet measured.</summary>
    [ObservableProperty]
    private double _maxInterference;

    /// <summary>Run counter. Start and every stop increment it; continuations that resume after
    /// an await only act if it still has the value they captured.</summary>
    private int _runId;

    private DateTime _lastSampleUtc;
    private bool _sampleSeenThisRun;

    /// <summary>Set when a stop could not be sent or the link dropped mid-test; the stop is
    /// sent again as soon as the next sample arrives.</summary>
    private volatile bool _stopOwedOnReconnect;

    /// <summary>The most recent STATUSTEXT received from the target autopilot during a run.</summary>
    private volatile string? _lastVehicleText;

    /// <summary>Completed with the verdict text the instant one is recognized — lets Finish
    /// return as soon as the answer actually arrives instead of always paying a full
    /// fixed-length wait.</summary>
    private TaskCompletionSource<string>? _verdictTcs;

    /// <summary>Fires if no sample has arrived for <see cref="SampleSilenceSeconds"/> seconds
    /// while a test should be running (see <see cref="ArmWatchdog"/>).</summary>
    private DispatcherTimer? _watchdog;

    public ObservableCollection<CompassMotReading> Readings { get; } = [];

    [ObservableProperty]
    private string _statusText = "";

    public CompassMotCardViewModel(MainViewModel mainViewModel)
        : base(mainViewModel)
    {
        Mav.ConnectionStateChanged += OnConnectionStateChanged;
        // Subscribed for the whole lifetime, not only while the card is active, so an owed stop is
        // still sent after the screen has been left.
        Mav.CompassMotStatusReceived += OnStatusWhileOwed;
        Mav.PacketReceived += OnPacket;
    }

    public override string Title => "CompassMot";
    public override string Icon => "🧲";
    public override string Description => "스로틀/전류에 의한 지자기 간섭 보정";

    private MavLinkService Mav => MainViewModel.MavLinkService;

    /// <summary>
    /// Bands: below 30 is good, 30 up to 60 is a warning, 60 and above is dangerous; 0 or less
    /// means nothing was measured.
    /// </summary>
    public string InterferenceVerdict => MaxInterference <= 0 ? "" :
        MaxInterference < 30 ? "양호 — 간섭이 낮습니다." :
        MaxInterference < 60 ? "주의 — 간섭이 다소 큽니다. 배선 정리를 권장합니다." :
        "위험 — 간섭이 과도합니다. 외장 나침반 사용 또는 배선 재배치가 필요합니다.";

    public bool HasResult => MaxInterference > 0;

    partial void OnMaxInterferenceChanged(double value)
    {
        OnPropertyChanged(nameof(InterferenceVerdict));
        OnPropertyChanged(nameof(HasResult));
    }

    /// <summary>
    /// Reads STATUSTEXT directly from every packet so that no calibration message is missed.
    /// </summary>
    private void OnPacket(MAVLinkMessage pkt)
    {
        if (pkt.msgid != (uint)MAVLINK_MSG_ID.STATUSTEXT)
        {
            return;
        }

        // Only meaningful while a test is running or its verdict is awaited, and only
        // from the target autopilot.
        if (!IsRunning && _verdictTcs is null)
        {
            return;
        }

        if (!Mav.IsFromTargetAutopilot(pkt.sysid, pkt.compid))
        {
            return;
        }

        try
        {
            var st = (mavlink_statustext_t)pkt.data;
            // STATUSTEXT text is a fixed byte array, NUL-padded when shorter; with no NUL, the
            // whole array is the message.
            var end = Array.IndexOf(st.text, (byte)0);
            var text = Encoding.ASCII.GetString(st.text, 0, end < 0 ? st.text.Length : end).Trim();
            _lastVehicleText = text;

            // Only these two exact texts end the wait for a verdict; any other text is just stored
            // as the last vehicle message.
            if (text.Equals("Calibration successful", StringComparison.OrdinalIgnoreCase)
                || text.Equals("Failed", StringComparison.OrdinalIgnoreCase))
            {
                _verdictTcs?.TrySetResult(text);
            }
        }
        catch
        {
            // don't let a read failure affect telemetry
        }
    }

    private void ArmWatchdog()
    {
        if (_watchdog is null)
        {
            // The timer is created once and reused across runs; it ticks every second and stops
            // itself once nothing is running.
            _watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _watchdog.Tick += (_, _) =>
            {
                if (!IsRunning)
                {
                    _watchdog.Stop();
                    return;
                }

                if ((DateTime.UtcNow - _lastSampleUtc).TotalSeconds < SampleSilenceSeconds)
                {
                    return;
                }

                // The silence check allows for up to one extra tick, so a stop can come roughly 5
                // to 6 seconds after the last sample.
                _ = EndRunAsync(
                    "기체 측정값이 " + SampleSilenceSeconds + "초 동안 수신되지 않아 보정을 중단했습니다.",
                    waitForVerdict: true);
            };
        }

        _watchdog.Start();
    }

    [RelayCommand]
    private async Task Start()
    {
        if (!MainViewModel.IsConnected)
        {
            StatusText = "기체에 연결되어 있지 않습니다.";
            return;
        }

        if (IsRunning)
        {
            return;
        }

        // Modal confirmation before anything is sent; without a dialog provider nothing
        // is sent.
        var confirm = MainViewModel.ShowConfirmAsync;
        if (confirm is null)
        {
            StatusText = "확인 창을 표시할 수 없어 시작하지 않았습니다.";
            return;
        }

        var accepted = await confirm(
            "CompassMot 보정 시작",
            "⚠ 프로펠러가 장착된 상태에서 모터를 회전시킵니다.\n" +
            "\n" +
            "• 기체를 단단히 고정하고 주변 사람을 대피시키세요\n" +
            "• 배터리로 급전된 상태여야 합니다\n" +
            "• 송신기 스로틀을 천천히 올려 측정하고, 끝나면 반드시 내리세요\n" +
            "\n" +
            "지금 시작하시겠습니까?",
            "시작");
        if (!accepted)
        {
            return;
        }

        // The link may have dropped while the confirmation was open; never send on a
        // vanished link.
        if (!MainViewModel.IsConnected || IsRunning)
        {
            return;
        }

        Readings.Clear();
        MaxInterference = 0;
        var run = ++_runId;
        // Cleared before the start request so that only samples arriving during this run can turn
        // a missing ACK into an accepted start.
        _sampleSeenThisRun = false;
        _lastVehicleText = null;
        _stopOwedOnReconnect = false;
        IsRunning = true;
        StatusText = "CompassMot 시작 요청 중...";

        var ack = await Mav.StartCompassMotAsync();
        // IsRunning can go false while the start request is pending, through the watchdog, a link
        // drop or leaving the screen, and each of those bumps the run id.
        if (run != _runId || !IsRunning)
        {
            // The run was ended (e.g. the link dropped) while the request was in flight.
            return;
        }

        // No ACK, but samples are already arriving: treat the start as accepted.
        var timedOut = ack is null && _sampleSeenThisRun;
        if (ack != MAV_RESULT.ACCEPTED && !timedOut)
        {
            var reason = ack switch
            {
                MAV_RESULT.TEMPORARILY_REJECTED => "기체가 시작을 거부했습니다",
                MAV_RESULT.UNSUPPORTED => "이 기체는 CompassMot를 지원하지 않습니다 (헬리콥터 등)",
                MAV_RESULT.FAILED => "기체가 시작을 거부했습니다 (시동이 걸려 있거나 CompassMot가 이미 진행 중)",
                null => "기체가 시작 명령에 응답하지 않았습니다.",
                _ => $"기체가 시작을 거부했습니다 ({ack})",
            };

            // Append the vehicle's own message text when one arrived.
            var vehicleText = _lastVehicleText;
            // Vehicle text is appended only when an ACK came back; with no ACK, any text that
            // arrived is not treated as the reason.
            if (ack.HasValue && !string.IsNullOrEmpty(vehicleText))
            {
                reason += " — 기체 메시지: \"" + vehicleText + "\"";
            }
            else if (ack == MAV_RESULT.TEMPORARILY_REJECTED)
            {
                reason += " — 모터 테스트가 진행 중일 수 있습니다.";
            }

            // The stop is sent even after a rejected start, but there is no verdict to wait for.
            await EndRunAsync(reason + ".", waitForVerdict: false);
            return;
        }

        // The silence clock starts at acceptance, so a run with no samples yet gets the full
        // SampleSilenceSeconds before it is stopped.
        _lastSampleUtc = DateTime.UtcNow;
        ArmWatchdog();
        StatusText = "보정 진행 중 — 송신기로 스로틀을 서서히 올리세요. 끝나면 스로틀을 내리고 '완료'를 누르세요.";
    }

    [RelayCommand]
    private Task Finish()
    {
        if (!IsRunning)
        {
            return Task.CompletedTask;
        }

        return EndRunAsync(failure: null, waitForVerdict: true);
    }

    /// <param name="waitForVerdict">
    /// False only for the start-rejected path, where there is no verdict to wait for.
    /// </param>
    private async Task EndRunAsync(string? failure, bool waitForVerdict = true)
    {
        if (!IsRunning)
        {
            return;
        }

        // Bumping the run id first makes any Start continuation or earlier EndRunAsync still
        // awaiting see a mismatch and drop out, so only this stop writes the final status.
        var run = ++_runId;
        IsRunning = false;
        _watchdog?.Stop();

        // RunContinuationsAsynchronously keeps TrySetResult in OnPacket, which runs on the receive
        // thread, from resuming this method inline on that thread.
        var verdict = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _verdictTcs = verdict;

        // Always send the stop, whether or not the vehicle produced a result.
        if (!await Mav.StopCompassMotAsync())
        {
            // The stop could not be sent; remember that it is still owed so it is sent
            // again once samples arrive after reconnecting.
            _stopOwedOnReconnect = true;
            // With no failure text, the concatenation starts with the warning itself because a
            // null string concatenates as empty.
            StatusText = failure
                + " ⚠ 종료 신호를 보내지 못했습니다 — 기체가 아직 CompassMot 상태(스로틀이 모터로 "
                + "직결)일 수 있습니다. 스로틀을 내리고 다시 연결하면 자동으로 종료 신호를 보냅니다. "
                + "연결이 안 되면 배터리를 분리하세요.";
            return;
        }

        string? verdictText = null;
        if (waitForVerdict)
        {
            StatusText = "종료 신호를 보냈습니다. 기체의 결과를 기다리는 중...";
            // Waits at most 3000 ms; if no recognised STATUSTEXT arrives by then, verdictText
            // stays null and the "no result message" text is shown.
            if (await Task.WhenAny(verdict.Task, Task.Delay(3000)) == verdict.Task)
            {
                verdictText = verdict.Task.Result;
            }

            // A newer run took over while waiting.
            if (run != _runId)
            {
                return;
            }
        }

        // Only clear the verdict source if it is still ours; a later run may have installed its
        // own, and OnPacket uses a non-null source to keep listening after IsRunning goes false.
        if (ReferenceEquals(_verdictTcs, verdict))
        {
            _verdictTcs = null;
        }

        if (failure is not null)
        {
            StatusText = failure;
            return;
        }

        var statusText = verdictText switch
        {
            null => "종료 신호를 보냈으나 기체의 결과 메시지를 받지 못했습니다. 모터가 멈췄는지 확인하세요.",

            var t when t.Equals("Failed", StringComparison.OrdinalIgnoreCase) =>
                "보정 실패 — 기체가 보정값을 얻지 못했습니다 (스로틀을 올리지 않았거나 전류가 3 A 미만). "
                + "보정값은 저장되지 않았습니다.",

            _ => MaxInterference > 0
                ? $"보정 완료·저장됨 — 최대 간섭 {MaxInterference:F0}%. {InterferenceVerdict}"
                : "보정 완료·저장됨.",
        };
        StatusText = statusText;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        // The live-sample handler is attached only while the card is shown; OnDeactivated detaches
        // it and ends any run that is still going.
        Mav.CompassMotStatusReceived += OnStatus;
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
        Mav.CompassMotStatusReceived -= OnStatus;

        // Leaving the screen must not leave the test running on the vehicle.
        if (IsRunning)
        {
            _ = EndRunAsync("화면을 벗어나 보정을 종료했습니다.", waitForVerdict: true);
        }
    }

    /// <summary>
    /// When the link drops mid-test, ends the run locally and marks the stop as owed so it
    /// is sent once the vehicle is heard from again.
    /// </summary>
    private void OnConnectionStateChanged(bool connected)
    {
        if (connected)
        {
            return;
        }

        // Connection events can come from a non-UI thread, so the state change is marshalled to
        // the UI thread where IsRunning is otherwise changed.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsRunning)
            {
                return;
            }

            // Bumping the run id makes any pending Start or EndRunAsync continuation abandon its
            // result.
            _runId++;
            IsRunning = false;
            _watchdog?.Stop();

            _stopOwedOnReconnect = true;
            StatusText = "⚠ 연결이 끊겼습니다 — 기체는 아직 CompassMot 상태(스로틀이 모터로 "
                + "직결)입니다. 스로틀을 내리세요. 다시 연결하면 자동으로 종료 신호를 보냅니다. "
                + "연결이 안 되면 배터리를 분리하세요.";
        });
    }

    /// <summary>
    /// Sends the owed stop when a sample arrives; independent of IsRunning.
    /// </summary>
    private void OnStatusWhileOwed(MavLinkService.CompassMotSample _)
    {
        if (!_stopOwedOnReconnect)
        {
            return;
        }

        // The flag is cleared before sending, so a burst of samples triggers only one stop; the
        // result of that send is not checked.
        _stopOwedOnReconnect = false;
        Mav.StopCompassMotAsync();
        Dispatcher.UIThread.Post(() =>
        {
            StatusText = "재연결 후 기체가 아직 CompassMot 상태여서 종료 신호를 보냈습니다. 모터가 멈췄는지 확인하세요.";
        });
    }

    private void OnStatus(MavLinkService.CompassMotSample s)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Every received sample shows the test is alive.
            if (IsRunning)
            {
                _lastSampleUtc = DateTime.UtcNow;
                _sampleSeenThisRun = true;
            }

            ThrottlePercent = s.ThrottlePercent;
            CurrentA = s.CurrentA;
            InterferencePercent = s.InterferencePercent;
            CompX = s.CompX;
            CompY = s.CompY;
            CompZ = s.CompZ;

            // The worst (largest) interference percent seen during the run is the key diagnostic number.
            if (s.InterferencePercent > MaxInterference)
                MaxInterference = s.InterferencePercent;

            // Newest first; the oldest entries are trimmed so that at most MaxReadings (200) are
            // kept.
            Readings.Insert(0, new CompassMotReading
            {
                ThrottlePercent = s.ThrottlePercent,
                CurrentA = s.CurrentA,
                InterferencePercent = s.InterferencePercent,
                CompX = s.CompX,
                CompY = s.CompY,
                CompZ = s.CompZ,
            });
            while (Readings.Count > MaxReadings)
            {
                Readings.RemoveAt(Readings.Count - 1);
            }
        });
    }
}
