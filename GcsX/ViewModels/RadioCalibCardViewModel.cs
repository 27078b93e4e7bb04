/*
 * Runs a radio calibration over 16 channels in three states (idle, centre, move) and writes the
 * measured PWM minimum, maximum and trim to the vehicle. StartRadioCal resets every channel and
 * enters step 1. NextRadioCal copies each current reading into trim, min and max and enters step
 * 2. SaveRadioCalAsync checks each channel and sends the usable ones through
 * MainViewModel.WriteParametersVerifiedAsync. The skipped-channel set and failed-parameter list
 * are shared between saving and UpdateRadioCalFinalStatusText, which builds the text summary.
 * Disconnection, leaving the card and Cancel all end in AbortRadioCal. RadioChannelCalib holds one
 * channel's values and turns its range into three grid column widths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.ViewModels;

public partial class RadioCalibCardViewModel : CardViewModelBase
{
    /// <summary>
    /// Both the running flag and the step feed the two step flags, so a change to either re-raises
    /// them.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsRadioCalStepCenter), nameof(IsRadioCalStepMove))]
    private bool _isRadioCalRunning;

    /// <summary>
    /// UpdateRadioCalFinalStatusText treats any value other than 1 or 2 as the final-result view.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsRadioCalStepCenter), nameof(IsRadioCalStepMove))]
    private int _radioCalStep; // 0: Idle, 1: Center, 2: Move
    
    // PWM 값의 합리성(plausibility) 판정 범위 - 이 범위를 벗어나면 입력 없음으로 본다.
    private const ushort MinPlausiblePwm = 800;
    /// <summary>
    /// CheckChannel rejects only values strictly outside this range, so 800 and 2200 themselves
    /// still count as plausible.
    /// </summary>
    private const ushort MaxPlausiblePwm = 2200;

    [ObservableProperty]
    private string _radioCalStatus = "준비됨. '라디오 캘리브레이션 시작'을 누르세요.";

    [ObservableProperty]
    private string _radioCalFinalStatusText = "";

    /// <summary>
    /// Channel numbers 1 to 16 match the range PrimaryControlChannels accepts, so every primary
    /// channel it returns has an entry here.
    /// </summary>
    public ObservableCollection<RadioChannelCalib> RadioChannels { get; } = new()
    {
        new RadioChannelCalib(1, "Roll (Ch 1)"),
        new RadioChannelCalib(2, "Pitch (Ch 2)"),
        new RadioChannelCalib(3, "Throttle (Ch 3)"),
        new RadioChannelCalib(4, "Yaw (Ch 4)"),
        new RadioChannelCalib(5, "Ch 5"),
        new RadioChannelCalib(6, "Ch 6"),
        new RadioChannelCalib(7, "Ch 7"),
        new RadioChannelCalib(8, "Ch 8"),
        new RadioChannelCalib(9, "Ch 9"),
        new RadioChannelCalib(10, "Ch 10"),
        new RadioChannelCalib(11, "Ch 11"),
        new RadioChannelCalib(12, "Ch 12"),
        new RadioChannelCalib(13, "Ch 13"),
        new RadioChannelCalib(14, "Ch 14"),
        new RadioChannelCalib(15, "Ch 15"),
        new RadioChannelCalib(16, "Ch 16")
    };

    /// <summary>
    /// Both flags are false whenever no run is active, even if RadioCalStep was left at 1 or 2.
    /// </summary>
    public bool IsRadioCalStepCenter => IsRadioCalRunning && RadioCalStep == 1;
    public bool IsRadioCalStepMove => IsRadioCalRunning && RadioCalStep == 2;
    public override string Title => "Radio Calibration";
    public override string Description => "Calibrate transmitter sticks, switches, and channel ranges.";
    public override string Icon => "📻";

    // Channels that showed no usable signal/travel in the most recent save. They are never written
    // to the vehicle, and their pre-existing RC{n}_MIN/MAX/TRIM parameters are left untouched.
    private readonly HashSet<int> _skippedChannels = new();

    // Parameters (RC{n}_MIN/MAX/TRIM) the vehicle did NOT acknowledge writing during the most
    // recent SaveRadioCalAsync call. Cleared at start of every save attempt and shown on the
    // final-status summary.
    private List<string> _lastFailedParams = new();

    public RadioCalibCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
    {
        mainViewModel.PropertyChanged += (_, e) =>
        {
            // Only a change of IsConnected to false gets past this check; reconnecting or any
            // other property change is ignored.
            if (e.PropertyName != nameof(MainViewModel.IsConnected) || mainViewModel.IsConnected) return;
            // Marshal back to the UI thread before touching bound properties.
            Dispatcher.UIThread.Post(() =>
            {
                // The check happens inside the posted callback, because a save or cancel may
                // already have ended the run before the callback runs.
                if (!IsRadioCalRunning) return;
                AbortRadioCal("연결이 끊겨 캘리브레이션을 취소했습니다. 기체 설정은 바뀌지 않았습니다.");
            });
        };
    }

    /// <summary>
    /// Leaving the card mid-run throws the measurements away. When no run is active, the last
    /// summary is kept.
    /// </summary>
    protected override void OnDeactivated()
    {
        if (!IsRadioCalRunning) return;
        AbortRadioCal("화면을 벗어나 캘리브레이션을 취소했습니다. 기체 설정은 바뀌지 않았습니다.");
    }

    // Common revert path: restore all channels' defaults, drop this run's skipped set so the
    // next start begins clean, and leave the card Idle (RadioCalStep=0).
    private void AbortRadioCal(string status)
    {
        foreach (var ch in RadioChannels) ch.Reset();
        _skippedChannels.Clear();
        // This is a fresh list rather than a cleared one, because after a save the field holds the
        // list returned by WriteParametersVerifiedAsync.
        _lastFailedParams = new List<string>();
        IsRadioCalRunning = false;
        RadioCalStep = 0;
        RadioCalFinalStatusText = "";
        RadioCalStatus = status;
    }

    // The three PWM parameters SaveRadioCalAsync asks the vehicle to set for one channel.
    private static IEnumerable<string> ParamNames(int channel) =>
        [$"RC{channel}_MIN", $"RC{channel}_MAX", $"RC{channel}_TRIM"];

    /// <summary>
    /// The text is rebuilt only when this is called: on start, on moving to step 2 and after a
    /// save. Other changes to the values do not refresh it.
    /// </summary>
    public void UpdateRadioCalFinalStatusText()
    {
        var sb = new StringBuilder();
        if (RadioCalStep == 1)
        {
            sb.AppendLine("[라디오 캘리브레이션 진행 중 - 1단계: 중립 설정]");
            sb.AppendLine("모든 스틱을 중앙에 놓은 후 '다음'을 누르세요. (1초마다 업데이트 중)");
            sb.AppendLine();
            foreach (var ch in RadioChannels)
            {
                sb.AppendLine($"{ch.Name}: Current={ch.CurrentVal}");
            }
        }
        else if (RadioCalStep == 2)
        {
            sb.AppendLine("[라디오 캘리브레이션 진행 중 - 2단계: 최대/최소 측정]");
            sb.AppendLine("스틱을 모든 방향으로 끝까지 움직이세요. (1초마다 업데이트 중)");
            sb.AppendLine();
            foreach (var ch in RadioChannels)
            {
                sb.AppendLine($"{ch.Name}: Min={ch.MinVal}, Trim={ch.TrimVal}, Max={ch.MaxVal} (Current={ch.CurrentVal})");
            }
        }
        else
        {
            sb.AppendLine("[라디오 캘리브레이션 최종 결과]");
            // The headline depends only on write failures; skipped channels never turn it into the
            // failure message.
            sb.AppendLine(_lastFailedParams.Count == 0
                ? "캘리브레이션 값을 저장했습니다."
                : "일부 값을 기체가 받지 않았습니다. 다시 캘리브레이션하세요.");
            sb.AppendLine();
            foreach (var ch in RadioChannels)
            {
                // Skipped channels are tested first. They had no parameters queued, so they cannot
                // appear in the failed list.
                if (_skippedChannels.Contains(ch.ChannelIndex))
                {
                    sb.AppendLine($"{ch.Name}: 건너뜀 (수신기 입력 없음 또는 범위 미측정)");
                }
                else if (ParamNames(ch.ChannelIndex).Any(_lastFailedParams.Contains))
                {
                    // One unconfirmed name is enough to mark the channel as failed. For example,
                    // if only RC3_TRIM fails, "Throttle (Ch 3)" is reported as a failure.
                    sb.AppendLine($"{ch.Name}: 저장 실패 (Min={ch.MinVal}, Trim={ch.TrimVal}, Max={ch.MaxVal})");
                }
                else
                {
                    sb.AppendLine($"{ch.Name}: Min={ch.MinVal}, Trim={ch.TrimVal}, Max={ch.MaxVal}");
                }
            }
        }
        RadioCalFinalStatusText = sb.ToString();
    }

    /// <summary>
    /// When disconnected, the command only sets a status and leaves any running state and channel
    /// values as they were.
    /// </summary>
    [RelayCommand]
    private void StartRadioCal()
    {
        if (!MainViewModel.IsConnected)
        {
            RadioCalStatus = "연결되어 있지 않습니다.";
            return;
        }
        foreach (var ch in RadioChannels) ch.Reset();
        _skippedChannels.Clear();
        IsRadioCalRunning = true;
        RadioCalStep = 1;
        UpdateRadioCalFinalStatusText();
        RadioCalStatus = "조종기 스틱과 스위치를 모두 중앙(중립) 위치에 놓으세요. 준비되면 '다음'을 누르세요.";
    }

    /// <summary>
    /// This does something only in step 1; in any other step the command does nothing.
    /// </summary>
    [RelayCommand]
    private void NextRadioCal()
    {
        if (RadioCalStep == 1)
        {
            // Setting Trim = Current, Min = Current, Max = Current initially (neutral_center data)
            foreach (var ch in RadioChannels)
            {
                // The range starts at zero width around the centre. For example, a centre reading
                // of 1502 gives Min=Trim=Max=1502, which CheckChannel rates as TooLittleTravel
                // until the range widens.
                ch.TrimVal = ch.CurrentVal;
                ch.MinVal = ch.CurrentVal;
                ch.MaxVal = ch.CurrentVal;
            }
            RadioCalStep = 2;
            UpdateRadioCalFinalStatusText();
            RadioCalStatus = "조종기 스틱과 스위치를 모든 방향으로 끝까지 움직여 최소/최대 범위를 측정하세요. 완료되면 '완료'를 누르세요.";
        }
    }
    
    /// <summary>
    /// The flag is set before the first await and cleared in the finally block, so early returns
    /// and exceptions still release it.
    /// </summary>
    private bool _isSaving;

    [RelayCommand]
    private async Task SaveRadioCalAsync()
    {
        // Re-entrancy guard: a second click while a write is still in flight is ignored.
        if (_isSaving) return;
        _isSaving = true;
        try
        {
            // A lost connection ends the run here but does not reset channel values or the skipped
            // set.
            if (!MainViewModel.IsConnected)
            {
                IsRadioCalRunning = false;
                RadioCalStep = 0;
                RadioCalStatus = "연결되어 있지 않습니다.";
                return;
            }

            // The primary control channels (Roll/Pitch/Throttle/Yaw, located via their RCMAP_*
            // parameters) must all be usable; otherwise saving is blocked outright.
            var primary = PrimaryControlChannels(MainViewModel.Parameters);
            // Each entry names the channel and its problem, for example "Roll (Ch 1) 입력 없음" or
            // "Pitch (Ch 2) 범위 250µs" when max-min is 250.
            var primaryInsufficient = RadioChannels
                .Where(ch => primary.Contains(ch.ChannelIndex))
                .Select(ch => (Channel: ch, Verdict: CheckChannel(ch.CurrentVal, ch.MinVal, ch.TrimVal, ch.MaxVal)))
                .Where(x => x.Verdict != RadioCalChannelVerdict.Usable)
                .Select(x => x.Verdict == RadioCalChannelVerdict.NoSignal
                    ? $"{x.Channel.Name} 입력 없음"
                    : $"{x.Channel.Name} 범위 {x.Channel.MaxVal - x.Channel.MinVal}µs")
                .ToList();
            // A blocked save keeps the run in step 2, so the user can widen the sticks and press
            // '완료' again.
            if (primaryInsufficient.Count > 0)
            {
                RadioCalStatus = $"주 조종 채널의 측정 범위가 부족해 저장하지 않았습니다: {string.Join(", ", primaryInsufficient)}. " +
                    $"(최소 {MinPrimaryTravelUs}µs 필요) 해당 스틱을 양쪽 끝까지 움직인 뒤 다시 '완료'를 누르세요.";
                return;
            }

            // From this point the run counts as finished, even if the write later fails.
            IsRadioCalRunning = false;
            RadioCalStep = 0;
            _skippedChannels.Clear();
            _lastFailedParams = new List<string>();

            var @params = new List<(string, float)>();
            int savedCount = 0;
            foreach (var ch in RadioChannels)
            {
                // Auxiliary channels use the same check, including the 300µs travel minimum. A
                // channel that fails it is skipped instead of blocking the save.
                var verdict = CheckChannel(ch.CurrentVal, ch.MinVal, ch.TrimVal, ch.MaxVal);
                if (verdict != RadioCalChannelVerdict.Usable)
                {
                    // Skip channels that show no signal/no usable travel: don't write garbage
                    // MIN/MAX/TRIM to the vehicle, and leave this channel's pre-existing
                    // parameters untouched.
                    _skippedChannels.Add(ch.ChannelIndex);
                    continue;
                }
                // The ushort PWM values are widened to float for the parameter write.
                @params.Add(($"RC{ch.ChannelIndex}_MIN", ch.MinVal));
                @params.Add(($"RC{ch.ChannelIndex}_MAX", ch.MaxVal));
                @params.Add(($"RC{ch.ChannelIndex}_TRIM", ch.TrimVal));
                // savedCount counts channels, not parameters; each channel adds three parameters.
                savedCount++;
            }

            // Nothing to save (every channel was skipped): finish with a neutral status
            // without writing anything.
            if (@params.Count == 0)
            {
                UpdateRadioCalFinalStatusText();
                RadioCalStatus = "측정된 채널이 없어 아무것도 저장하지 않았습니다.";
                return;
            }

            // Returns the params the vehicle did not confirm; the summary below names them per channel.
            _lastFailedParams = await MainViewModel.WriteParametersVerifiedAsync(@params);

            // The summary is rebuilt after the await, so it reflects the failure list the write
            // returned.
            UpdateRadioCalFinalStatusText();
            RadioCalStatus = _lastFailedParams.Count == 0
                ? $"라디오 캘리브레이션 값을 저장했습니다. (저장 {savedCount}채널 / 건너뜀 {_skippedChannels.Count}채널)"
                : "일부 값을 기체가 받지 않았습니다: " + string.Join(", ", _lastFailedParams) + ". 연결을 확인하고 다시 캘리브레이션하세요.";
        }
        finally
        {
            // Clearing the flag here lets a later click retry, including after a failed write.
            _isSaving = false;
        }
    }

    // Minimum travel span (max-min, µs) a channel must reach to count as usable.
    public const int MinPrimaryTravelUs = 300;

    /// <summary>
    /// The order of the checks sets the verdict. A current reading of 0 gives NoSignal. Min 1400
    /// and Max 1600 give TooLittleTravel, because 200 is below 300. Min equal to Max also gives
    /// TooLittleTravel. A trim outside min..max gives NoSignal. Min 1100, Trim 1500, Max 1900 gives
    /// Usable.
    /// </summary>
    public static RadioCalChannelVerdict CheckChannel(ushort current, ushort min, ushort trim, ushort max)
    {
        if (current < MinPlausiblePwm || current > MaxPlausiblePwm) return RadioCalChannelVerdict.NoSignal;
        if (min < MinPlausiblePwm || max > MaxPlausiblePwm) return RadioCalChannelVerdict.NoSignal;
        if (min >= max) return RadioCalChannelVerdict.TooLittleTravel;
        if (trim < min || trim > max) return RadioCalChannelVerdict.NoSignal;
        // Min is known to be below max here, so the subtraction is positive; the ushorts are
        // promoted to int.
        if (max - min < MinPrimaryTravelUs) return RadioCalChannelVerdict.TooLittleTravel;
        return RadioCalChannelVerdict.Usable;
    }

    /// <summary>
    /// A missing value or one outside 1..16 uses the default channel; the negated comparisons also
    /// reject NaN. The cast truncates, so 2.7 maps to 2. Duplicate mappings merge in the set, so
    /// RCMAP_ROLL=2 with the other defaults yields {2,3,4}.
    /// </summary>
    public static HashSet<int> PrimaryControlChannels(IReadOnlyDictionary<string, float> parameters)
    {
        int Map(string name, int fallback)
        {
            if (!parameters.TryGetValue(name, out var value) || !(value >= 1f) || !(value <= 16f))
                return fallback;
            return (int)value;
        }

        return new HashSet<int>
        {
            Map("RCMAP_ROLL", 1),
            Map("RCMAP_PITCH", 2),
            Map("RCMAP_THROTTLE", 3),
            Map("RCMAP_YAW", 4)
        };
    }

    [RelayCommand]
    private void CancelRadioCal()
    {
        AbortRadioCal("캘리브레이션을 취소했습니다. 기체 설정은 바뀌지 않았습니다.");
    }
    
    /// <summary>
    /// This raises a change notification for the name "IsConnected" on this view model, so bindings
    /// on this card to that name re-read it.
    /// </summary>
    public void NotifyPropertiesChanged()
    {
        OnPropertyChanged(nameof(MainViewModel.IsConnected));
    }
}

// MinColumnWidth/RangeColumnWidth/MaxColumnWidth map the channel's range onto a fixed
// 500-2500µs axis as star-sized grid columns.
public partial class RadioChannelCalib : ObservableObject
{
    public int ChannelIndex { get; }
    public string Name { get; }

    /// <summary>
    /// Only MinVal and MaxVal re-raise the column widths; CurrentVal and TrimVal do not affect
    /// them.
    /// </summary>
    [ObservableProperty] private ushort _currentVal = 1500;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(MinColumnWidth), nameof(RangeColumnWidth), nameof(MaxColumnWidth))]
    private ushort _minVal = 1500;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(MinColumnWidth), nameof(RangeColumnWidth), nameof(MaxColumnWidth))]
    private ushort _maxVal = 1500;
    [ObservableProperty] private ushort _trimVal = 1500;

    /// <summary>
    /// For example, MinVal 1100 gives 600 star units. With MaxVal 1900 the three columns are 600,
    /// 800 and 600, which sum to the 2000µs axis.
    /// </summary>
    public Avalonia.Controls.GridLength MinColumnWidth =>
        new(Math.Clamp((double)MinVal, 500, 2500) - 500, Avalonia.Controls.GridUnitType.Star);

    public Avalonia.Controls.GridLength RangeColumnWidth
    {
        get
        {
            var min = Math.Clamp((double)MinVal, 500, 2500);
            var max = Math.Clamp((double)MaxVal, 500, 2500);
            // If a clamped min ends up above the clamped max, the middle column collapses to zero
            // instead of going negative.
            return new(Math.Max(0, max - min), Avalonia.Controls.GridUnitType.Star);
        }
    }

    public Avalonia.Controls.GridLength MaxColumnWidth
    {
        get
        {
            var max = Math.Clamp((double)MaxVal, 500, 2500);
            return new(2500 - max, Avalonia.Controls.GridUnitType.Star);
        }
    }

    public RadioChannelCalib(int index, string name)
    {
        ChannelIndex = index;
        Name = name;
    }

    // Shared by StartRadioCal and AbortRadioCal - resets MIN, MAX, TRIM
    public void Reset()
    {
        // CurrentVal is kept, so after a reset the range shows zero width at the latest reading.
        MinVal = CurrentVal;
        MaxVal = CurrentVal;
        TrimVal = 1500;
    }
}
