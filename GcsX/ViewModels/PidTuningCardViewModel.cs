/*
 * Backs the PID tuning card by mirroring a fixed set of flight-controller parameters as float
 * properties. Each parameter lives in a change-tracking cell keyed by its UI name and seeded from
 * MainViewModel.Parameters, or from a built-in default when the drone has not reported it. Getters
 * pull fresh drone values into cells that hold no pending edit. Setters stage edits and, while the
 * lock is on, copy Roll values onto Pitch. Presets are diffed against and applied to these cells,
 * WriteParamsAsync sends only edited cells through a verified write and commits the ones that read
 * back, and the *Item properties translate option-type floats to and from ParameterOption lists.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Services;
using System.Collections.Generic;
using System.Linq;
using GcsX.Utils;

namespace GcsX.ViewModels;

public partial class PidTuningCardViewModel : CardViewModelBase
{
    public override string Title => "PID Tuning";
    public override string Description => "Tune PID control parameters for vehicle stabilization and response.";
    public override string Icon => "⚙️";

    /// <summary>
    /// Maps each UI property name to the flight-controller parameter it edits and to the value used
    /// when the drone has not reported that parameter. The keys must match the property names below
    /// exactly, because GetVal, SetVal and the change notifications all use these strings. If two
    /// keys shared one ParamName, ApplySelectedPreset's reverse lookup would only ever reach the
    /// first of them.
    /// </summary>
    private readonly Dictionary<string, (string ParamName, float DefaultValue)> _paramMap = new()
    {
        { "RollP", ("ATC_RAT_RLL_P", 0.135f) }, { "RollI", ("ATC_RAT_RLL_I", 0.135f) }, { "RollD", ("ATC_RAT_RLL_D", 0.0036f) },
        { "RollIMax", ("ATC_RAT_RLL_IMAX", 0.500f) }, { "RollFlte", ("ATC_RAT_RLL_FLTE", 0.0f) }, { "RollFltd", ("ATC_RAT_RLL_FLTD", 20.0f) }, { "RollFltt", ("ATC_RAT_RLL_FLTT", 20.0f) },
        
        { "PitchP", ("ATC_RAT_PIT_P", 0.135f) }, { "PitchI", ("ATC_RAT_PIT_I", 0.135f) }, { "PitchD", ("ATC_RAT_PIT_D", 0.0036f) },
        { "PitchIMax", ("ATC_RAT_PIT_IMAX", 0.500f) }, { "PitchFlte", ("ATC_RAT_PIT_FLTE", 0.0f) }, { "PitchFltd", ("ATC_RAT_PIT_FLTD", 20.0f) }, { "PitchFltt", ("ATC_RAT_PIT_FLTT", 20.0f) },
        
        { "YawP", ("ATC_RAT_YAW_P", 0.300f) }, { "YawI", ("ATC_RAT_YAW_I", 0.020f) }, { "YawD", ("ATC_RAT_YAW_D", 0.000f) },
        { "YawIMax", ("ATC_RAT_YAW_IMAX", 0.500f) }, { "YawFlte", ("ATC_RAT_YAW_FLTE", 2.500f) }, { "YawFltd", ("ATC_RAT_YAW_FLTD", 20.0f) }, { "YawFltt", ("ATC_RAT_YAW_FLTT", 20.0f) },
        
        { "StbRoll", ("ATC_ANG_RLL_P", 4.5f) }, { "StbPitch", ("ATC_ANG_PIT_P", 4.5f) }, { "StbYaw", ("ATC_ANG_YAW_P", 4.5f) },
        { "AccRollMax", ("ATC_ACCEL_R_MAX", 110000.0f) }, { "AccPitchMax", ("ATC_ACCEL_P_MAX", 110000.0f) }, { "AccYawMax", ("ATC_ACCEL_Y_MAX", 27000.0f) }, { "InputTc", ("ATC_INPUT_TC", 0.15f) },
        
        { "PosXYP", ("PSC_POSXY_P", 1.000f) }, { "VelXYP", ("PSC_VELXY_P", 2.000f) }, { "VelXYI", ("PSC_VELXY_I", 1.000f) }, { "VelXYD", ("PSC_VELXY_D", 0.25f) }, { "VelXYIMax", ("PSC_VELXY_IMAX", 100.0f) },
        
        { "ThrAccP", ("PSC_ACCZ_P", 0.500f) }, { "ThrAccI", ("PSC_ACCZ_I", 1.000f) }, { "ThrAccD", ("PSC_ACCZ_D", 0.0f) }, { "ThrAccIMax", ("PSC_ACCZ_IMAX", 80.0f) }, { "ThrRateP", ("PSC_VELZ_P", 5.000f) }, { "AltHoldP", ("PSC_POSZ_P", 1.000f) },
        
        { "FilterGyro", ("INS_GYRO_FILTER", 20.0f) }, { "FilterAccel", ("INS_ACCEL_FILTER", 20.0f) },
        
        { "WpSpeed", ("WPNAV_SPEED", 1000.0f) }, { "WpRadius", ("WPNAV_RADIUS", 200.0f) }, { "WpSpeedUp", ("WPNAV_SPEED_UP", 250.0f) }, { "WpSpeedDn", ("WPNAV_SPEED_DN", 150.0f) }, { "WpLoiter", ("WPNAV_LOIT_SPEED", 1250.0f) },
        
        { "Rc6Opt", ("RC6_OPTION", 0.0f) }, { "Rc7Opt", ("RC7_OPTION", 0.0f) }, { "Rc8Opt", ("RC8_OPTION", 0.0f) }, { "Rc9Opt", ("RC9_OPTION", 0.0f) }, { "Rc10Opt", ("RC10_OPTION", 0.0f) },
        { "Rc11Opt", ("RC11_OPTION", 0.0f) }, { "Rc12Opt", ("RC12_OPTION", 0.0f) }, { "Rc13Opt", ("RC13_OPTION", 0.0f) }, { "Rc14Opt", ("RC14_OPTION", 0.0f) }, { "Rc15Opt", ("RC15_OPTION", 0.0f) },
        
        { "Tune", ("TUNE", 0.0f) }, { "TuneMin", ("TUNE_MIN", 0.0f) }, { "TuneMax", ("TUNE_MAX", 0.0f) },

        { "LogMask", ("INS_LOG_BAT_MASK", 0.0f) }, { "LogOpt", ("INS_LOG_BAT_OPT", 0.0f) },

        { "SNotchEnable", ("INS_NOTCH_ENABLE", 0.0f) }, { "SNotchFreq", ("INS_NOTCH_FREQ", 80.0f) }, { "SNotchBw", ("INS_NOTCH_BW", 40.0f) }, { "SNotchAtt", ("INS_NOTCH_ATT", 15.0f) },

        { "HNotchEnable", ("INS_HNTCH_ENABLE", 0.0f) }, { "HNotchMode", ("INS_HNTCH_MODE", 0.0f) }, { "HNotchRef", ("INS_HNTCH_REF", 0.0f) }, { "HNotchFreq", ("INS_HNTCH_FREQ", 80.0f) },
        { "HNotchBw", ("INS_HNTCH_BW", 40.0f) }, { "HNotchAtt", ("INS_HNTCH_ATT", 15.0f) }, { "HNotchOpts", ("INS_HNTCH_OPTS", 0.0f) }, { "HNotchHmncs", ("INS_HNTCH_HMNCS", 3.0f) }
    };

    /// <summary>
    /// One cell per _paramMap key, filled in the constructor. The code here treats OriginalValue as
    /// the drone or committed baseline, Value as what the UI shows, and IsDirty as a pending edit.
    /// </summary>
    private readonly Dictionary<string, TrackableProperty<float>> _trackables = new();

    /// <summary>
    /// Starts true, but the constructor clears it through the backing field when the drone's Roll
    /// and Pitch values already differ, so no prompt is raised during construction.
    /// </summary>
    [ObservableProperty]
    private bool _lockPitchAndRoll = true;
    
    /// <summary>
    /// Operator-facing status line, set after preset, refresh and write actions.
    /// </summary>
    [ObservableProperty]
    private string _saveStatusText = "";

    /// <summary>
    /// Info line for the parameter last picked through SelectProperty.
    /// </summary>
    [ObservableProperty]
    private string _selectedParamInfo = "";

    /// <summary>
    /// Copied once from the service at construction; the ObservableCollection constructor copies
    /// the items, so later changes to the service's list do not appear here.
    /// </summary>
    public ObservableCollection<ParamPreset> Presets { get; } = new(ParamPresetService.Instance.Presets);

    [ObservableProperty]
    private ParamPreset? _selectedPreset;

    /// <summary>
    /// Rebuilds the diff as soon as the preset changes, so the panel never compares against a stale
    /// choice.
    /// </summary>
    partial void OnSelectedPresetChanged(ParamPreset? value)
    {
        UpdateDiffItems();
    }

    /// <summary>
    /// Toggled only by ToggleDiffPanel; opening it also selects a preset and refreshes the diff.
    /// </summary>
    [ObservableProperty]
    private bool _isDiffPanelExpanded;

    /// <summary>
    /// Rebuilt wholesale by UpdateDiffItems rather than patched item by item.
    /// </summary>
    public ObservableCollection<ParamDiffItem> DiffItems { get; } = new();

    /// <summary>
    /// Read-only view of the cells, so callers can inspect tracking state without replacing
    /// entries.
    /// </summary>
    public IReadOnlyDictionary<string, TrackableProperty<float>> Trackables => _trackables;

    /// <summary>
    /// Gathers the current value of every mapped parameter, keyed by flight-controller name. It
    /// then hands those values, the preset and _paramMap to the preset service, which produces the
    /// rows shown in the panel.
    /// </summary>
    public void UpdateDiffItems()
    {
        // Cleared before the null check, so deselecting the preset leaves an empty panel instead
        // of old rows.
        DiffItems.Clear();
        if (SelectedPreset == null) return;

        var currentValuesByParam = new Dictionary<string, float>();
        foreach (var kvp in _paramMap)
        {
            // Uses GetVal rather than reading the cell directly, so cells with no pending edit are
            // first re-synced to the latest drone value. As a side effect, building the diff can
            // Reset those cells.
            currentValuesByParam[kvp.Value.ParamName] = GetVal(kvp.Key);
        }

        // Receives _paramMap as well, so the service can relate parameter names back to their
        // defaults and UI keys.
        var diffItems = ParamPresetService.Instance.GenerateDiff(SelectedPreset, currentValuesByParam, _paramMap);
        foreach (var item in diffItems)
        {
            DiffItems.Add(item);
        }
    }

    /// <summary>
    /// Stages preset values into the cells by looking up each parameter name's UI key. Parameters
    /// the card does not map are skipped, and nothing reaches the vehicle until Write Params runs.
    /// </summary>
    [RelayCommand]
    private void ApplySelectedPreset()
    {
        if (SelectedPreset == null) return;

        foreach (var kvp in SelectedPreset.ParamValues)
        {
            // Linear reverse search. When nothing matches, FirstOrDefault yields a default pair
            // whose Key is null, and the next check filters it out. For example, a preset entry
            // for ATC_RAT_PIT_P resolves to PitchP.
            var uiKey = _paramMap.FirstOrDefault(x => x.Value.ParamName == kvp.Key).Key;
            if (!string.IsNullOrEmpty(uiKey))
            {
                // Goes through SetVal, so with the lock on, a preset's Roll value also overwrites
                // Pitch. For each Roll/Pitch pair, whichever of the two entries the preset yields
                // later decides Pitch.
                SetVal(uiKey, kvp.Value);
            }
        }

        SaveStatusText = $"🎯 '{SelectedPreset.Name}' 튜닝 프리셋이 적용되었습니다. 'Write Params'를 누르면 기체에 적용됩니다.";
        // The call is not awaited, so the command finishes without waiting for speech. The name
        // passes through SpeakableName first.
        TtsService.Instance.SpeakAsync($"{SpeakableName(SelectedPreset.Name)} 튜닝 프리셋 적용됨");
        // Refreshed so the panel compares the preset with the values just staged.
        UpdateDiffItems();
    }

    // Strip a leading non-alphanumeric codepoint (e.g. an emoji marker)
    // plus its separator, so only the label text is read aloud.
    private static string SpeakableName(string name)
    {
        // For example, "🎯 Smooth" loses the two surrogate chars of the emoji and the space,
        // leaving "Smooth". A name containing no letter or digit becomes an empty string.
        int i = 0;
        while (i < name.Length && !char.IsLetterOrDigit(name[i])) i++;
        return name.Substring(i);
    }

    [RelayCommand]
    private void ToggleDiffPanel()
    {
        // Opening the panel with no preset selects the first one so the diff has something to
        // compare.
        IsDiffPanelExpanded = !IsDiffPanelExpanded;
        if (IsDiffPanelExpanded)
        {
            if (SelectedPreset == null && Presets.Count > 0)
            {
                // Setting SelectedPreset already runs UpdateDiffItems through
                // OnSelectedPresetChanged.
                SelectedPreset = Presets[0];
            }
            // This call covers the case where a preset was already selected, so the change hook
            // above did not fire.
            UpdateDiffItems();
        }
    }

    /// <summary>
    /// Choices for the RCn_OPTION combo boxes. Each key is the numeric value written to the
    /// parameter, and a stored value with no entry here shows as no selection.
    /// </summary>
    public List<ParameterOption> RcOptionList { get; } = new()
    {
        new(0, "Do Nothing"),
        new(2, "Flip"),
        new(3, "Simple Mode"),
        new(4, "RTL"),
        new(5, "Save Trim"),
        new(7, "Save WP"),
        new(9, "Camera Trigger"),
        new(10, "RangeFinder"),
        new(11, "Fence"),
        new(13, "Super Simple Mode"),
        new(14, "Acro Trainer"),
        new(15, "Sprayer"),
        new(16, "Auto"),
        new(17, "AutoTune"),
        new(18, "Land"),
        new(19, "Gripper"),
        new(21, "Parachute Enable"),
        new(22, "Parachute Release"),
        new(23, "Parachute 3pos"),
        new(24, "Auto Mission Reset"),
        new(25, "AttCon Feed Forward"),
        new(26, "AttCon Accel Limits"),
        new(27, "Retract Mount"),
        new(28, "Relay On/Off"),
        new(29, "Landing Gear"),
        new(30, "Lost Copter Sound"),
        new(31, "Motor Emergency Stop"),
        new(32, "Motor Interlock"),
        new(33, "Brake"),
        new(34, "Relay2 On/Off"),
        new(35, "Relay3 On/Off"),
        new(36, "Relay4 On/Off"),
        new(37, "Throw"),
        new(38, "ADSB Avoidance En"),
        new(39, "PrecLoiter"),
        new(40, "Proximity Avoidance"),
        new(41, "ArmDisarm (4.1 and lower)"),
        new(42, "SmartRTL"),
        new(43, "InvertedFlight"),
        new(46, "RC Override Enable"),
        new(47, "User Function 1"),
        new(48, "User Function 2"),
        new(49, "User Function 3"),
        new(52, "Acro"),
        new(55, "Guided"),
        new(56, "Loiter"),
        new(57, "Follow"),
        new(58, "Clear Waypoints"),
        new(60, "ZigZag"),
        new(61, "ZigZag SaveWP"),
        new(62, "Compass Learn"),
        new(65, "GPS Disable"),
        new(66, "Relay5 On/Off"),
        new(67, "Relay6 On/Off"),
        new(68, "Stabilize"),
        new(69, "PosHold"),
        new(70, "AltHold"),
        new(71, "FlowHold"),
        new(72, "Circle"),
        new(73, "Drift"),
        new(75, "SurfaceTrackingUpDown"),
        new(76, "Standby Mode"),
        new(78, "RunCam Control"),
        new(79, "RunCam OSD Control"),
        new(80, "VisOdom Align"),
        new(81, "Disarm"),
        new(83, "ZigZag Auto"),
        new(84, "Air Mode"),
        new(85, "Generator"),
        new(90, "EKF Pos Source"),
        new(94, "VTX Power"),
        new(99, "AUTO RTL"),
        new(100, "KillIMU1"),
        new(101, "KillIMU2"),
        new(102, "Camera Mode Toggle"),
        new(105, "GPS Disable Yaw"),
        new(151, "Turtle"),
        new(152, "simple heading reset"),
        new(153, "ArmDisarm (4.2 and higher)"),
        new(154, "ArmDisarm with AirMode (4.2 and higher)"),
        new(158, "Optflow Calibration"),
        new(159, "Force Flying"),
        new(161, "Turbine Start(heli)"),
        new(300, "Scripting1"),
        new(301, "Scripting2"),
        new(302, "Scripting3"),
        new(303, "Scripting4"),
        new(304, "Scripting5"),
        new(305, "Scripting6"),
        new(306, "Scripting7"),
        new(307, "Scripting8")
    };

    /// <summary>
    /// Choices for the Tune parameter, matched by key through TuneItem.
    /// </summary>
    public List<ParameterOption> TuneOptions { get; } = new()
    {
        new(0, "None"),
        new(1, "Stb Roll/Pitch Kp"),
        new(2, "Rate Roll/Pitch Kp"),
        new(3, "Rate Roll/Pitch Ki"),
        new(4, "Rate Roll/Pitch Kd"),
        new(5, "Yaw Rate Kp")
    };
    public List<ParameterOption> NotchEnableOptions { get; } = new()
    {
        new(0, "Disabled"),
        new(1, "Enabled")
    };
    /// <summary>
    /// Modes offered for the harmonic notch, matched through HNotchModeItem.
    /// </summary>
    public List<ParameterOption> HarmonicNotchModeOptions { get; } = new()
    {
        new(0, "Disabled"),
        new(1, "Throttle"),
        new(2, "RPM Sensor"),
        new(3, "ESC Telemetry"),
        new(4, "FFT")
    };

    /// <summary>
    /// Builds one cell per mapped parameter, seeded from the drone cache or else the default. Each
    /// cell's Value changes are forwarded as notifications for the matching UI property and
    /// IsModified, plus the derived flag for the two notch enables.
    /// </summary>
    public PidTuningCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
    {
        foreach (var uiProp in _paramMap.Keys)
        {
            var paramInfo = _paramMap[uiProp];
            // A parameter missing from the cache falls back to its default, so every cell starts
            // with a value.
            float val = MainViewModel.Parameters.TryGetValue(paramInfo.ParamName, out var v) ? v : paramInfo.DefaultValue;
            var trackable = RegisterTrackable(val);
            // Only "Value" changes are forwarded; other property changes on the cell are ignored
            // here.
            trackable.PropertyChanged += (s, e) => {
                if (e.PropertyName == "Value") 
                {
                    // uiProp is the foreach variable, which C# gives a fresh copy per iteration,
                    // so each handler raises its own property name.
                    OnPropertyChanged(uiProp);
                    // IsModified mirrors the card's dirty state, so it is re-raised on every edit.
                    OnPropertyChanged(nameof(IsModified));
                    if (uiProp == "HNotchEnable") OnPropertyChanged(nameof(IsHNotchEnabled));
                    if (uiProp == "SNotchEnable") OnPropertyChanged(nameof(IsSNotchEnabled));
                }
            };
            _trackables[uiProp] = trackable;
        }

        // CanWriteParams depends on both dirty state and connection, so either change re-raises
        // it.
        PropertyChanged += (s, e) => {
            if (e.PropertyName == nameof(IsCardDirty) || e.PropertyName == nameof(IsConnected))
                OnPropertyChanged(nameof(CanWriteParams));
        };

        // If the aircraft genuinely sends different Pitch/Roll values, silently
        // forcing them to match would change the tune. Release the lock instead
        // of writing; flight parameters are never changed without the operator.
        if (PitchRollValuesDiffer())
        {
            _lockPitchAndRoll = false;   // backing field: avoid the toggle-prompt path
        }
        else
        {
            // Values agree within the tolerance, so this copies Roll onto Pitch without altering
            // the tune and refreshes the Pitch bindings.
            ApplyPitchRollLock();
        }
    }

    /// <summary>
    /// Pitch inputs are meant to be editable only while the lock is off.
    /// </summary>
    public bool IsPitchUnlocked => !LockPitchAndRoll;

    /// <summary>
    /// Turning the lock off needs no further action. Turning it on when the values differ asks the
    /// operator first. If no confirm dialog is wired, Pitch is overwritten at once.
    /// </summary>
    partial void OnLockPitchAndRollChanged(bool value)
    {
        OnPropertyChanged(nameof(IsPitchUnlocked));
        // The suppression flag lets the class change the lock itself without re-entering this
        // logic.
        if (!value || _suppressLockPrompt) return;

        if (PitchRollValuesDiffer() && MainViewModel.ShowConfirmAsync != null)
        {
            // Not awaited, so the setter returns immediately; ConfirmLockPitchAndRollAsync handles
            // the dialog's outcome.
            _ = ConfirmLockPitchAndRollAsync();
        }
        else
        {
            ApplyPitchRollLock();
        }
    }

    /// <summary>
    /// Raised around the class's own writes to LockPitchAndRoll.
    /// </summary>
    private bool _suppressLockPrompt;

    /// <summary>
    /// Asks whether Pitch should take Roll's values. Confirming copies them; declining switches the
    /// lock back off so the toggle shows that nothing was matched.
    /// </summary>
    private async Task ConfirmLockPitchAndRollAsync()
    {
        // The null-forgiving call relies on OnLockPitchAndRollChanged having checked
        // ShowConfirmAsync before starting this task.
        bool confirmed = await MainViewModel.ShowConfirmAsync!(
            "Lock Pitch and Roll",
            "Pitch와 Roll 값이 서로 다릅니다.\n현재 Roll 값으로 Pitch 값을 맞출까요?",
            "맞추기");

        if (confirmed)
        {
            // ApplyPitchRollLock re-checks the lock, so nothing is copied if it was turned off
            // while the dialog was open.
            ApplyPitchRollLock();
        }
        else
        {
            _suppressLockPrompt = true;
            LockPitchAndRoll = false;
            _suppressLockPrompt = false;
        }
    }

    /// <summary>
    /// The Roll/Pitch key pairs that the lock ties together; yaw and the other axes are never
    /// linked. A name missing from _trackables makes its pair silently ignored by the TryGetValue
    /// checks.
    /// </summary>
    private static readonly (string Roll, string Pitch)[] _pitchRollPairs = new[]
    {
        ("RollP", "PitchP"), ("RollI", "PitchI"), ("RollD", "PitchD"), ("RollIMax", "PitchIMax"),
        ("RollFlte", "PitchFlte"), ("RollFltd", "PitchFltd"), ("RollFltt", "PitchFltt"),
        ("StbRoll", "StbPitch"), ("AccRollMax", "AccPitchMax")
    };

    /// <summary>
    /// Returns true on the first pair that differs by more than 0.0001, so float noise from the
    /// drone does not count as a mismatch. For example, 0.135 vs 0.1350001 counts as equal, but
    /// 0.135 vs 0.14 counts as different.
    /// </summary>
    private bool PitchRollValuesDiffer()
    {
        foreach (var (roll, pitch) in _pitchRollPairs)
        {
            if (_trackables.TryGetValue(roll, out var rollTp) && _trackables.TryGetValue(pitch, out var pitchTp))
            {
                if (Math.Abs(rollTp.Value - pitchTp.Value) > 0.0001f) return true;
            }
        }
        return false;
    }

    private void ApplyPitchRollLock()
    {
        // Does nothing while unlocked, so callers can invoke it unconditionally.
        if (!LockPitchAndRoll) return;

        foreach (var (roll, pitch) in _pitchRollPairs)
        {
            if (_trackables.TryGetValue(roll, out var rollTp) && _trackables.TryGetValue(pitch, out var pitchTp))
            {
                // Writing Value fires the cell's handler, which also raises IsModified.
                pitchTp.Value = rollTp.Value;
            }
            // Raised for every pair, even when a key has no cell, so bound Pitch fields always
            // re-read.
            OnPropertyChanged(pitch);
        }
    }

    /// <summary>
    /// Backs every float getter and returns 0 for a key with no cell.
    /// </summary>
    private float GetVal(string propName)
    {
        if (_trackables.TryGetValue(propName, out var tp))
        {
            // Re-sync to the drone ONLY while it's still clean (no unsaved user
            // edit), so a typed value survives until Write Params sends it.
            if (!tp.IsDirty)
            {
                var paramInfo = _paramMap[propName];
                // The same fallback as the constructor, so a parameter that is still unreported
                // compares against its default.
                float fromDrone = MainViewModel.Parameters.TryGetValue(paramInfo.ParamName, out var value) ? value : paramInfo.DefaultValue;
                // Only a baseline that differs by more than 0.0001 is reset, so repeated getter
                // calls leave matching cells alone. For example, with baseline 0.135 and the drone
                // now at 0.150, the cell is reset from 0.150 before its Value is returned.
                if (Math.Abs(tp.OriginalValue - fromDrone) > 0.0001f)
                    tp.Reset(fromDrone);
            }
            return tp.Value;
        }
        return 0.0f;
    }

    /// <summary>
    /// Backs every float setter. It writes the cell, copies a Roll key's new value to its Pitch
    /// partner while locked, and then raises the combo-box item property tied to that key, if there
    /// is one.
    /// </summary>
    private void SetVal(string propName, float val)
    {
        if (_trackables.TryGetValue(propName, out var tp))
        {
            tp.Value = val;
        }
        if (LockPitchAndRoll)
        {
            foreach (var (roll, pitch) in _pitchRollPairs)
            {
                // Only Roll keys propagate, so writing a Pitch key directly leaves Roll unchanged.
                if (propName == roll && _trackables.TryGetValue(pitch, out var pitchTp))
                {
                    pitchTp.Value = val;
                    OnPropertyChanged(pitch);
                    // Each Roll key appears in only one pair, so the scan stops at the first
                    // match.
                    break;
                }
            }
        }
        // The item properties are computed from the float, so their change has to be raised by
        // hand; the cell handler only raises the float's own name.
        if (propName == "Rc6Opt") { OnPropertyChanged(nameof(Rc6OptItem)); return; }
        if (propName == "Rc7Opt") { OnPropertyChanged(nameof(Rc7OptItem)); return; }
        if (propName == "Rc8Opt") { OnPropertyChanged(nameof(Rc8OptItem)); return; }
        if (propName == "Rc9Opt") { OnPropertyChanged(nameof(Rc9OptItem)); return; }
        if (propName == "Rc10Opt") { OnPropertyChanged(nameof(Rc10OptItem)); return; }
        if (propName == "Rc11Opt") { OnPropertyChanged(nameof(Rc11OptItem)); return; }
        if (propName == "Rc12Opt") { OnPropertyChanged(nameof(Rc12OptItem)); return; }
        if (propName == "Rc13Opt") { OnPropertyChanged(nameof(Rc13OptItem)); return; }
        if (propName == "Rc14Opt") { OnPropertyChanged(nameof(Rc14OptItem)); return; }
        if (propName == "Rc15Opt") { OnPropertyChanged(nameof(Rc15OptItem)); return; }
        if (propName == "Tune") { OnPropertyChanged(nameof(TuneItem)); return; }
        if (propName == "SNotchEnable") { OnPropertyChanged(nameof(SNotchEnableItem)); return; }
        if (propName == "HNotchEnable") { OnPropertyChanged(nameof(HNotchEnableItem)); return; }
        if (propName == "HNotchMode") { OnPropertyChanged(nameof(HNotchModeItem)); return; }
    }

    /// <summary>
    /// Each property routes through GetVal/SetVal under its own name, which must equal its
    /// _paramMap key.
    /// </summary>
    public float RollP { get => GetVal("RollP"); set => SetVal("RollP", value); }
    public float RollI { get => GetVal("RollI"); set => SetVal("RollI", value); }
    public float RollD { get => GetVal("RollD"); set => SetVal("RollD", value); }
    public float RollIMax { get => GetVal("RollIMax"); set => SetVal("RollIMax", value); }
    public float RollFlte { get => GetVal("RollFlte"); set => SetVal("RollFlte", value); }
    public float RollFltd { get => GetVal("RollFltd"); set => SetVal("RollFltd", value); }
    public float RollFltt { get => GetVal("RollFltt"); set => SetVal("RollFltt", value); }
    
    public float PitchP { get => GetVal("PitchP"); set => SetVal("PitchP", value); }
    public float PitchI { get => GetVal("PitchI"); set => SetVal("PitchI", value); }
    public float PitchD { get => GetVal("PitchD"); set => SetVal("PitchD", value); }
    public float PitchIMax { get => GetVal("PitchIMax"); set => SetVal("PitchIMax", value); }
    public float PitchFlte { get => GetVal("PitchFlte"); set => SetVal("PitchFlte", value); }
    public float PitchFltd { get => GetVal("PitchFltd"); set => SetVal("PitchFltd", value); }
    public float PitchFltt { get => GetVal("PitchFltt"); set => SetVal("PitchFltt", value); }
    
    public float YawP { get => GetVal("YawP"); set => SetVal("YawP", value); }
    public float YawI { get => GetVal("YawI"); set => SetVal("YawI", value); }
    public float YawD { get => GetVal("YawD"); set => SetVal("YawD", value); }
    public float YawIMax { get => GetVal("YawIMax"); set => SetVal("YawIMax", value); }
    public float YawFlte { get => GetVal("YawFlte"); set => SetVal("YawFlte", value); }
    public float YawFltd { get => GetVal("YawFltd"); set => SetVal("YawFltd", value); }
    public float YawFltt { get => GetVal("YawFltt"); set => SetVal("YawFltt", value); }
    
    public float StbRoll { get => GetVal("StbRoll"); set => SetVal("StbRoll", value); }
    public float StbPitch { get => GetVal("StbPitch"); set => SetVal("StbPitch", value); }
    public float StbYaw { get => GetVal("StbYaw"); set => SetVal("StbYaw", value); }
    public float AccRollMax { get => GetVal("AccRollMax"); set => SetVal("AccRollMax", value); }
    public float AccPitchMax { get => GetVal("AccPitchMax"); set => SetVal("AccPitchMax", value); }
    public float AccYawMax { get => GetVal("AccYawMax"); set => SetVal("AccYawMax", value); }
    public float InputTc { get => GetVal("InputTc"); set => SetVal("InputTc", value); }
    
    public float PosXYP { get => GetVal("PosXYP"); set => SetVal("PosXYP", value); }
    public float VelXYP { get => GetVal("VelXYP"); set => SetVal("VelXYP", value); }
    public float VelXYI { get => GetVal("VelXYI"); set => SetVal("VelXYI", value); }
    public float VelXYD { get => GetVal("VelXYD"); set => SetVal("VelXYD", value); }
    public float VelXYIMax { get => GetVal("VelXYIMax"); set => SetVal("VelXYIMax", value); }
    public float ThrAccP { get => GetVal("ThrAccP"); set => SetVal("ThrAccP", value); }
    public float ThrAccI { get => GetVal("ThrAccI"); set => SetVal("ThrAccI", value); }
    public float ThrAccD { get => GetVal("ThrAccD"); set => SetVal("ThrAccD", value); }
    public float ThrAccIMax { get => GetVal("ThrAccIMax"); set => SetVal("ThrAccIMax", value); }
    public float ThrRateP { get => GetVal("ThrRateP"); set => SetVal("ThrRateP", value); }
    public float AltHoldP { get => GetVal("AltHoldP"); set => SetVal("AltHoldP", value); }
    
    public float FilterGyro { get => GetVal("FilterGyro"); set => SetVal("FilterGyro", value); }
    public float FilterAccel { get => GetVal("FilterAccel"); set => SetVal("FilterAccel", value); }
    
    public float WpSpeed { get => GetVal("WpSpeed"); set => SetVal("WpSpeed", value); }
    public float WpRadius { get => GetVal("WpRadius"); set => SetVal("WpRadius", value); }
    public float WpSpeedUp { get => GetVal("WpSpeedUp"); set => SetVal("WpSpeedUp", value); }
    public float WpSpeedDn { get => GetVal("WpSpeedDn"); set => SetVal("WpSpeedDn", value); }
    public float WpLoiter { get => GetVal("WpLoiter"); set => SetVal("WpLoiter", value); }
    
    public float Rc6Opt { get => GetVal("Rc6Opt"); set => SetVal("Rc6Opt", value); }
    public float Rc7Opt { get => GetVal("Rc7Opt"); set => SetVal("Rc7Opt", value); }
    public float Rc8Opt { get => GetVal("Rc8Opt"); set => SetVal("Rc8Opt", value); }
    public float Rc9Opt { get => GetVal("Rc9Opt"); set => SetVal("Rc9Opt", value); }
    public float Rc10Opt { get => GetVal("Rc10Opt"); set => SetVal("Rc10Opt", value); }
    public float Rc11Opt { get => GetVal("Rc11Opt"); set => SetVal("Rc11Opt", value); }
    public float Rc12Opt { get => GetVal("Rc12Opt"); set => SetVal("Rc12Opt", value); }
    public float Rc13Opt { get => GetVal("Rc13Opt"); set => SetVal("Rc13Opt", value); }
    public float Rc14Opt { get => GetVal("Rc14Opt"); set => SetVal("Rc14Opt", value); }
    public float Rc15Opt { get => GetVal("Rc15Opt"); set => SetVal("Rc15Opt", value); }

    public float Tune { get => GetVal("Tune"); set => SetVal("Tune", value); }
    public float TuneMin { get => GetVal("TuneMin"); set => SetVal("TuneMin", value); }
    public float TuneMax { get => GetVal("TuneMax"); set => SetVal("TuneMax", value); }

    /// <summary>
    /// Combo-box adapters. The getter picks the option whose Key is within 0.01 of the stored float
    /// and returns null when the value has no listed option. The setter ignores null, so clearing a
    /// selection never writes a value. For example, Rc7Opt 17.0 selects the entry keyed 17.
    /// </summary>
    public ParameterOption? Rc6OptItem { get => RcOptionList.FirstOrDefault(o => Math.Abs(o.Key - Rc6Opt) < 0.01f); set { if (value != null) Rc6Opt = value.Key; } }
    public ParameterOption? Rc7OptItem { get => RcOptionList.FirstOrDefault(o => Math.Abs(o.Key - Rc7Opt) < 0.01f); set { if (value != null) Rc7Opt = value.Key; } }
    public ParameterOption? Rc8OptItem { get => RcOptionList.FirstOrDefault(o => Math.Abs(o.Key - Rc8Opt) < 0.01f); set { if (value != null) Rc8Opt = value.Key; } }
    public ParameterOption? Rc9OptItem { get => RcOptionList.FirstOrDefault(o => Math.Abs(o.Key - Rc9Opt) < 0.01f); set { if (value != null) Rc9Opt = value.Key; } }
    public ParameterOption? Rc10OptItem { get => RcOptionList.FirstOrDefault(o => Math.Abs(o.Key - Rc10Opt) < 0.01f); set { if (value != null) Rc10Opt = value.Key; } }
    public ParameterOption? Rc11OptItem { get => RcOptionList.FirstOrDefault(o => Math.Abs(o.Key - Rc11Opt) < 0.01f); set { if (value != null) Rc11Opt = value.Key; } }
    public ParameterOption? Rc12OptItem { get => RcOptionList.FirstOrDefault(o => Math.Abs(o.Key - Rc12Opt) < 0.01f); set { if (value != null) Rc12Opt = value.Key; } }
    public ParameterOption? Rc13OptItem { get => RcOptionList.FirstOrDefault(o => Math.Abs(o.Key - Rc13Opt) < 0.01f); set { if (value != null) Rc13Opt = value.Key; } }
    public ParameterOption? Rc14OptItem { get => RcOptionList.FirstOrDefault(o => Math.Abs(o.Key - Rc14Opt) < 0.01f); set { if (value != null) Rc14Opt = value.Key; } }
    public ParameterOption? Rc15OptItem { get => RcOptionList.FirstOrDefault(o => Math.Abs(o.Key - Rc15Opt) < 0.01f); set { if (value != null) Rc15Opt = value.Key; } }
    public ParameterOption? TuneItem { get => TuneOptions.FirstOrDefault(o => Math.Abs(o.Key - Tune) < 0.01f); set { if (value != null) Tune = value.Key; } }

    /// <summary>
    /// Logging and notch parameters follow the same GetVal/SetVal pattern; the notch enables and
    /// mode also have item adapters below.
    /// </summary>
    public float LogMask { get => GetVal("LogMask"); set => SetVal("LogMask", value); }
    public float LogOpt { get => GetVal("LogOpt"); set => SetVal("LogOpt", value); }
    public float SNotchEnable { get => GetVal("SNotchEnable"); set => SetVal("SNotchEnable", value); }
    public float SNotchFreq { get => GetVal("SNotchFreq"); set => SetVal("SNotchFreq", value); }
    public float SNotchBw { get => GetVal("SNotchBw"); set => SetVal("SNotchBw", value); }
    public float SNotchAtt { get => GetVal("SNotchAtt"); set => SetVal("SNotchAtt", value); }
    public float HNotchEnable { get => GetVal("HNotchEnable"); set => SetVal("HNotchEnable", value); }
    public float HNotchMode { get => GetVal("HNotchMode"); set => SetVal("HNotchMode", value); }
    public float HNotchRef { get => GetVal("HNotchRef"); set => SetVal("HNotchRef", value); }
    public float HNotchFreq { get => GetVal("HNotchFreq"); set => SetVal("HNotchFreq", value); }
    public float HNotchBw { get => GetVal("HNotchBw"); set => SetVal("HNotchBw", value); }
    public float HNotchAtt { get => GetVal("HNotchAtt"); set => SetVal("HNotchAtt", value); }
    public float HNotchOpts { get => GetVal("HNotchOpts"); set => SetVal("HNotchOpts", value); }
    public float HNotchHmncs { get => GetVal("HNotchHmncs"); set => SetVal("HNotchHmncs", value); }

    /// <summary>
    /// Same tolerance matching as the RC adapters, against the notch option lists.
    /// </summary>
    public ParameterOption? SNotchEnableItem { get => NotchEnableOptions.FirstOrDefault(o => Math.Abs(o.Key - SNotchEnable) < 0.01f); set { if (value != null) SNotchEnable = value.Key; } }
    public ParameterOption? HNotchEnableItem { get => NotchEnableOptions.FirstOrDefault(o => Math.Abs(o.Key - HNotchEnable) < 0.01f); set { if (value != null) HNotchEnable = value.Key; } }
    public ParameterOption? HNotchModeItem { get => HarmonicNotchModeOptions.FirstOrDefault(o => Math.Abs(o.Key - HNotchMode) < 0.01f); set { if (value != null) HNotchMode = value.Key; } }

    /// <summary>
    /// Enables are stored as floats, so anything above 0.5 counts as on: 1.0 gives true and 0.0
    /// gives false.
    /// </summary>
    public bool IsHNotchEnabled => HNotchEnable > 0.5f;
    public bool IsSNotchEnabled => SNotchEnable > 0.5f;

    public bool IsModified => IsCardDirty;
    /// <summary>
    /// Writing requires both a live connection and at least one pending edit.
    /// </summary>
    public bool CanWriteParams => MainViewModel.IsConnected && IsModified;

    /// <summary>
    /// Discards every pending edit by resetting each cell to the drone value or default. It then
    /// raises every dependent property and re-evaluates the Pitch/Roll lock against the fresh
    /// values.
    /// </summary>
    public void SyncParamsFromDrone()
    {
        foreach (var kvp in _paramMap)
        {
            if (_trackables.TryGetValue(kvp.Key, out var tp))
            {
                // The same fallback as the constructor, so a parameter the drone never sent
                // returns to its default.
                float val = MainViewModel.Parameters.TryGetValue(kvp.Value.ParamName, out var v) ? v : kvp.Value.DefaultValue;
                tp.Reset(val);
            }
            // Raised for every key, so bindings re-read even where the value did not change.
            OnPropertyChanged(kvp.Key);
        }

        // The item and flag properties are computed, so the per-key notifications above do not
        // cover them.
        OnPropertyChanged(nameof(Rc6OptItem));
        OnPropertyChanged(nameof(Rc7OptItem));
        OnPropertyChanged(nameof(Rc8OptItem));
        OnPropertyChanged(nameof(Rc9OptItem));
        OnPropertyChanged(nameof(Rc10OptItem));
        OnPropertyChanged(nameof(Rc11OptItem));
        OnPropertyChanged(nameof(Rc12OptItem));
        OnPropertyChanged(nameof(Rc13OptItem));
        OnPropertyChanged(nameof(Rc14OptItem));
        OnPropertyChanged(nameof(Rc15OptItem));
        OnPropertyChanged(nameof(TuneItem));
        OnPropertyChanged(nameof(SNotchEnableItem));
        OnPropertyChanged(nameof(HNotchEnableItem));
        OnPropertyChanged(nameof(HNotchModeItem));
        OnPropertyChanged(nameof(IsModified));
        OnPropertyChanged(nameof(CanWriteParams));
        OnPropertyChanged(nameof(IsHNotchEnabled));
        OnPropertyChanged(nameof(IsSNotchEnabled));

        // Keep the Pitch↔Roll lock as a safety net against masked (mismatched) gains.
        if (PitchRollValuesDiffer())
        {
            // The flag is set around the change so the lock handler starts no prompt; mismatched
            // gains stay exactly as the drone reported them.
            if (LockPitchAndRoll) { _suppressLockPrompt = true; LockPitchAndRoll = false; _suppressLockPrompt = false; }
        }
        else
        {
            // Values match, so a lock that is on is applied again; while unlocked,
            // ApplyPitchRollLock returns at once.
            ApplyPitchRollLock();
        }
    }

    /// <summary>
    /// Re-raises connection state and every computed property without touching any values, for
    /// example after commits change the dirty state.
    /// </summary>
    public void NotifyPropertiesChanged()
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(Rc6OptItem));
        OnPropertyChanged(nameof(Rc7OptItem));
        OnPropertyChanged(nameof(Rc8OptItem));
        OnPropertyChanged(nameof(Rc9OptItem));
        OnPropertyChanged(nameof(Rc10OptItem));
        OnPropertyChanged(nameof(Rc11OptItem));
        OnPropertyChanged(nameof(Rc12OptItem));
        OnPropertyChanged(nameof(Rc13OptItem));
        OnPropertyChanged(nameof(Rc14OptItem));
        OnPropertyChanged(nameof(Rc15OptItem));
        OnPropertyChanged(nameof(TuneItem));
        OnPropertyChanged(nameof(SNotchEnableItem));
        OnPropertyChanged(nameof(HNotchEnableItem));
        OnPropertyChanged(nameof(HNotchModeItem));
        OnPropertyChanged(nameof(IsModified));
        OnPropertyChanged(nameof(CanWriteParams));
        OnPropertyChanged(nameof(IsHNotchEnabled));
        OnPropertyChanged(nameof(IsSNotchEnabled));
    }

    /// <summary>
    /// Base-class hook for parameter refreshes; it performs the same full resync as the Refresh
    /// command.
    /// </summary>
    protected override void OnSyncFromParameters()
    {
        SyncParamsFromDrone();
    }

    /// <summary>
    /// Operator-triggered resync, which discards any unsaved edits.
    /// </summary>
    [RelayCommand]
    private void RefreshParams()
    {
        SyncParamsFromDrone();
        SaveStatusText = $"기체 파라미터가 다시 반영되었습니다.";
    }

    [RelayCommand]
    private async Task WriteParamsAsync()
    {
        // Without a connection nothing is sent, and edits stay pending.
        if (!MainViewModel.IsConnected)
        {
            SaveStatusText = "기체와 연결되어 있지 않습니다.";
            return;
        }

        var listToWrite = new List<(string ParamName, float Val)>();
        foreach (var kvp in _paramMap)
        {
            if (_trackables.TryGetValue(kvp.Key, out var tp) && tp.IsDirty)
            {
                // Use the dirty cell's own value. tp.Value is the up-to-date edit;
                // the MainViewModel cache only refreshes on telemetry, so reading it
                // here could push a stale value to the flight controller.
                listToWrite.Add((kvp.Value.ParamName, tp.Value));
            }
        }

        // No edited cells means no write call at all.
        if (listToWrite.Count == 0)
        {
            SaveStatusText = "수정된 파라미터가 없습니다.";
            return;
        }

        // Shown while the verified write is in progress.
        SaveStatusText = "파라미터 저장 중...";
        // Verified write: each param must read back, so a failed write is
        // reported, not assumed.
        List<string> failed = await MainViewModel.WriteParametersVerifiedAsync(listToWrite);

        // Commit only the params that read back as written; keep failed ones dirty
        // so the UI still shows them as unsaved and they can be retried.
        var failedSet = new HashSet<string>(failed, StringComparer.OrdinalIgnoreCase);
        // Each successful parameter commits every UI key mapped to it, found by a linear scan of
        // the map.
        foreach (var p in listToWrite)
        {
            if (failedSet.Contains(p.ParamName)) continue;
            foreach (var kvp in _paramMap)
            {
                if (kvp.Value.ParamName == p.ParamName && _trackables.TryGetValue(kvp.Key, out var tp))
                    tp.Commit();
            }
        }

        // Commits change dirty state, so IsModified and CanWriteParams must be re-raised.
        NotifyPropertiesChanged();
        // saved counts every attempted write, and failures are subtracted in the report. For
        // example, 5 sent with 2 failed reports 3 saved and 2 failed.
        int saved = listToWrite.Count;
        if (failed.Count == 0)
        {
            SaveStatusText = $"PID 튜닝 파라미터 {saved}개를 저장했습니다.";
        }
        else
        {
            // Each failed name also shows the drone's read-back value when the cache has one,
            // formatted with up to three decimals.
            SaveStatusText = $"저장 {saved - failed.Count}개 / 실패 {failed.Count}개: "
                + string.Join(", ", failed.Select(n => MainViewModel.Parameters.TryGetValue(n, out var back)
                        ? $"{n}(기체 값 {back:0.###})"
                        : n))
                + ". 해당 항목은 수정된 상태로 남아 있으니 다시 시도해 주세요.";
        }
    }

    /// <summary>
    /// Builds the info line for a UI key from its parameter name, its baseline and its default.
    /// </summary>
    [RelayCommand]
    private void SelectProperty(string propName)
    {
        // An empty key clears the line.
        if (string.IsNullOrEmpty(propName))
        {
            SelectedParamInfo = "";
            return;
        }

        // A key missing from the map or the cells also clears the line rather than throwing.
        if (_paramMap.TryGetValue(propName, out var paramInfo) && _trackables.TryGetValue(propName, out var tp))
        {
            float orig = tp.OriginalValue;
            float def = paramInfo.DefaultValue;
            // Up to four decimals are shown; for example, RollP with baseline 0.15 reads
            // "ATC_RAT_RLL_P (Original: 0.15, Default: 0.135)".
            SelectedParamInfo = $"{paramInfo.ParamName} (Original: {orig:0.####}, Default: {def:0.####})";
        }
        else
        {
            SelectedParamInfo = "";
        }
    }
}
