using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;

namespace GcsX.ViewModels;

/// <summary>
/// Members the other pieces use but none of them declared: state fields, limits, derived view
/// flags, the sidebar menu and the Win32 calls of the system monitor.
/// </summary>
public partial class MainViewModel
{
    // --- Services and timers ---
    private readonly MavLinkService _mavLinkService;
    private readonly ParameterMetadataService _metadataService;
    private readonly DispatcherTimer _portRefreshTimer;
    private readonly DispatcherTimer _telemetryUpdateTimer;
    private readonly DispatcherTimer _searchDebounceTimer;
    private readonly DispatcherTimer _gridSearchDebounceTimer;
    private readonly DispatcherTimer _sysMonitorTimer;
    private readonly DispatcherTimer _paramLoadElapsedTimer;
    private DispatcherTimer? _saveConfigTimer;
    private DispatcherTimer? _boardSettingsSaveTimer;
    private DispatcherTimer? _hudAlertClearTimer;
    private DispatcherTimer? _linkLostTimer;
    private DispatcherTimer? _gps1StreamRetryTimer;
    private DispatcherTimer? _gps2StreamRetryTimer;
    private DispatcherTimer? _sidebarAnimationTimer;
    private System.Threading.Timer? _paramLoadIdleTimer;
    private CancellationTokenSource? _parameterFetchCts;
    private CancellationTokenSource? _rebootReconnectCts;
    private Thread? _resourceWatchdog;
    private ControlPipeServer? _controlPipe;
    private LatestWinsSender<RepositionTarget>? _repositionSender;

    // --- Config, layout and search ---
    private bool _isConfigLoading;
    private bool _saveConfigPending;
    private bool _isAnimatingSidebar;
    private bool _controlPipeMayStart;
    private bool _hasAutoLoadedParameters;
    private string _lastDebouncedSearch = string.Empty;
    private string _lastDebouncedGridSearch = string.Empty;
    private string? _phaseLogPath;

    // --- Connection ---
    private bool _userDisconnectRequested;
    private bool _dropWasIntentional;
    private bool _isFlashing;
    private int _linkLostRepeats;
    private int? _latchedSysId;
    private byte _lastVehicleType;

    // --- Parameter load, write and tree ---
    private bool _isInitialParamLoadComplete;
    private bool _paramsRequestedOnDetection;
    private bool _isUpdatingDetails;
    private bool _isUndoingOrRedoingParam;
    private bool _bulkWriteInProgress;
    private bool _refetchDeferredDuringBulkWrite;
    private bool _paramSetChangeRefetchPending;
    private bool _paramGapFillActive;
    private int _knownParamCount;
    private int _paramListResendCount;
    private int _paramGapRoundCount;
    private int _paramGapCursor;
    private int _rebuildTreeActiveCount;
    private string? _currentBoardId;
    private string? _targetSelectedParamName;
    private double? _targetScrollPercent;
    private List<string>? _initialExpandedPaths;
    private HashSet<string>? _loadedExpandedPaths;
    private Dictionary<string, float>? _fileLoadedValues;
    private (string name, float value, TaskCompletionSource<bool> tcs)? _pendingWrite;
    private MetadataLanguage _paramMetaCacheLanguage;
    /// <summary>-1 so the first lookup always starts from an empty cache.</summary>
    private int _paramMetaCacheGeneration = -1;
    private List<string>? _cachedAvailableFlightModes;
    private bool _isSyncingInsOffsets;
    private bool _isSyncingAntennaOffsets;

    // --- Telemetry, health and alerts ---
    private TelemetryData _latestTelemetry = new();
    private bool _hasPendingTelemetryUpdate;
    private bool _hasCurrentEma;
    private double _currentEmaAmps;
    private double? _returnHomeMarginSec;
    private bool _hasSensorMasks;
    private uint _lastSensorsPresent, _lastSensorsEnabled, _lastSensorsHealth;
    private bool _lastPreArmHealthy;
    private bool? _lastTtsArmed;
    private string? _lastTtsFlightMode;
    private int _gpsAnnouncedLevel;
    private bool _gps1MessageReceived, _gps2MessageReceived;
    private bool _rockGps1ReceivedSinceRequest, _rockGps2ReceivedSinceRequest;
    private int _gps1StreamRetryCount, _gps2StreamRetryCount;
    private ulong _lastIdleTicks, _lastKernelTicks, _lastUserTicks;

    [ObservableProperty] private string? _activeAlertText;
    [ObservableProperty] private bool _isActiveAlertCritical;
    [ObservableProperty] private bool _isCacheBusy;

    // --- Limits ---
    private const int MaxParamGapRounds = 10;
    /// <summary>Below this share of the announced list the whole list is asked for again.</summary>
    private const double ParamListResendThreshold = 0.5;
    private const int ParamWriteAttemptTimeoutMs = 1500;
    private const double CurrentEmaTauSeconds = 10.0;
    /// <summary>SiK transmit buffer margin (percent free) under which a good link shows a warning.</summary>
    private const int RadioTxBufWarnPct = 20;
    private const int RebootReconnectTimeoutSeconds = 60;
    private const int LinkLostMaxRepeats = 3;
    /// <summary>A mode change this soon after an accepted GCS mode command counts as requested.</summary>
    private const long GcsModeAckWindowMs = 3000;
    /// <summary>MAV_SYS_STATUS_PREARM_CHECK bit of the SYS_STATUS sensor masks.</summary>
    private const uint PreArmCheckBit = 0x10000000;

    private const string HealthGoodColor = "#00FFC2";
    private const string HealthWarnColor = "#FF9E3B";
    private const string HealthBadColor = "#FF4F5E";
    private const string HealthUnknownColor = "#8A8A94";

    // Satellite bar colours by constellation.
    private const string ConstGps = "#38BDF8";
    private const string ConstGlonass = "#FF4F5E";
    private const string ConstSbas = "#8A8A94";
    private const string ConstQzss = "#C084FC";
    private const string ConstBeidou = "#FFD166";
    private const string ConstGalileo = "#86EFAC";
    private const string ConstUnknown = "#5A5A6F";

    // --- Layout ---
    public double PlanMapSplitRatio
    {
        get => _planMapSplitRatio;
        set => SetProperty(ref _planMapSplitRatio, value);
    }

    public double PlanElevationProfileHeight
    {
        get => _planElevationProfileHeight;
        set => SetProperty(ref _planElevationProfileHeight, value);
    }

    /// <summary>Saved pixel widths of the plan and hardware-ID grid columns, by column index.</summary>
    public List<double>? PlanGridColumnWidths { get; set; }
    public List<double>? HardwareIdGridColumnWidths { get; set; }

    /// <summary>The AI column; a dragged width is remembered for the next expand.</summary>
    public GridLength RightColumnWidth
    {
        get => _rightColumnWidth;
        set
        {
            if (SetProperty(ref _rightColumnWidth, value) && value.IsAbsolute && value.Value > 24)
                _lastRightColumnWidth = value.Value;
        }
    }

    public bool BothPanelsExpanded => IsLeftPanelExpanded && IsWorkspaceExpanded;
    public bool IsSidebarExpanded => IsLeftPanelExpanded || IsWorkspaceExpanded;
    /// <summary>The workspace panel's collapse button: its glyph and tooltip follow the panel's open state.</summary>
    public string WorkspacePanelToggleGlyph => IsWorkspaceExpanded ? "◀" : "▶";
    public string WorkspacePanelToggleTooltip => IsWorkspaceExpanded ? "Collapse the panel" : "Expand the panel";
    /// <summary>The splitter between the connection and workspace columns shows only when both are open.</summary>
    public GridLength SplitterColumnWidth => new(BothPanelsExpanded ? 4 : 0);

    private void UpdateInnerColumnsForExpandedStates()
    {
        // The backing fields are written so the width handlers don't take this for a user drag.
        _connectionColumnWidth = new GridLength(IsLeftPanelExpanded ? _lastConnectionWidth : 0);
        _workspaceColumnWidth = new GridLength(IsWorkspaceExpanded ? _lastWorkspaceWidth : 0);
        OnPropertyChanged(nameof(ConnectionColumnWidth));
        OnPropertyChanged(nameof(WorkspaceColumnWidth));
        OnPropertyChanged(nameof(SplitterColumnWidth));
        OnPropertyChanged(nameof(BothPanelsExpanded));
    }

    /// <summary>
    /// Moves the sidebar to the target width over about 150 ms. The last step runs with the
    /// animation flag cleared, so only the final width is remembered.
    /// </summary>
    private void AnimateSidebar(double targetWidth)
    {
        _sidebarAnimationTimer?.Stop();
        double from = _leftPanelWidth;
        int step = 0;
        const int steps = 10;
        _isAnimatingSidebar = true;
        _sidebarAnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        _sidebarAnimationTimer.Tick += (s, _) =>
        {
            step++;
            if (step >= steps)
            {
                ((DispatcherTimer)s!).Stop();
                _isAnimatingSidebar = false;
                LeftColumnWidth = new GridLength(targetWidth);
                return;
            }
            double k = 1 - Math.Pow(1 - (double)step / steps, 3);
            LeftColumnWidth = new GridLength(from + (targetWidth - from) * k);
        };
        _sidebarAnimationTimer.Start();
    }

    // --- Which work area shows ---
    /// <summary>
    /// The work area as one name ("Flight", "Plan", "Firmware", "Setup" or "Parameters"), read
    /// from and written to the four view flags; the parameter area is the one with no flag set.
    /// </summary>
    public string CurrentView
    {
        get => IsSetupView ? "Setup" : IsPlanView ? "Plan" : IsFirmwareView ? "Firmware" : IsFlightView ? "Flight" : "Parameters";
        set
        {
            // The chosen flag goes up before the others come down, so no step passes through the
            // parameter view.
            IsSetupView |= value == "Setup";
            IsPlanView |= value == "Plan";
            IsFirmwareView |= value == "Firmware";
            IsFlightView |= value == "Flight";
            IsSetupView = value == "Setup";
            IsPlanView = value == "Plan";
            IsFirmwareView = value == "Firmware";
            IsFlightView = value == "Flight";
        }
    }

    public bool IsParameterView => !IsFlightView && !IsPlanView && !IsFirmwareView && !IsSetupView;
    public bool ShowParameterColumns => IsParameterView;
    /// <summary>The map and flight panels also stay up beside a setup card.</summary>
    public bool ShowFlightArea => (IsFlightView || IsSetupView) && !IsFirmwareView;
    public bool ShowPlanArea => IsPlanView && !IsFirmwareView && !IsSetupView;
    public bool ShowSetupArea => IsSetupView;
    public bool ShowFirmwareArea => IsFirmwareView;

    // --- Setup sections and the sidebar ---
    /// <summary>
    /// Every setup card by section key (the keys SetupViewModel activates), with its sidebar title,
    /// icon and description; Config marks the entries listed under Configuration instead of Setup.
    /// </summary>
    private static readonly (string Section, string Title, string Icon, string Description, bool Config)[] SetupSections =
    {
        ("FrameType", "Frame Type", "🛸", "기체 프레임 종류와 모터 배치를 선택합니다.", false),
        ("AccelCalib", "Accel Calibration", "📐", "가속도계를 6면 또는 수평 1면으로 보정합니다.", false),
        ("Compass", "Compass", "🧭", "지자기 센서를 보정하고 방향을 설정합니다.", false),
        ("RadioCalib", "Radio Calibration", "📻", "조종기 채널의 최소·중앙·최대값을 보정합니다.", false),
        ("EscCalib", "ESC Calibration", "⚡", "ESC 스로틀 범위와 출력 방식을 설정합니다.", false),
        ("FlightModes", "Flight Modes", "🎛️", "조종기 스위치 위치별 비행 모드를 지정합니다.", false),
        ("Failsafe", "Failsafe", "🛡️", "배터리·RC·GCS 신호 상실 시 동작을 설정합니다.", false),
        ("Battery", "Battery Monitor", "🔋", "배터리 센서와 전압·전류 계수를 설정합니다.", false),
        ("ServoOutput", "Servo Output", "🔌", "서보 출력 채널의 기능과 범위를 설정합니다.", false),
        ("MotorTest", "Motor Test", "🌀", "모터를 하나씩 돌려 순서와 방향을 확인합니다.", false),
        ("HardwareId", "Hardware ID", "🏷️", "연결된 센서의 장치 ID를 확인합니다.", true),
        ("GeoFence", "Geofence", "🚧", "지오펜스와 랠리 포인트를 읽고 씁니다.", true),
        ("PidTuning", "PID Tuning", "🎚️", "자세·위치 제어 게인과 필터를 조정합니다.", true),
        ("SerialPorts", "Serial Ports", "🔗", "시리얼 포트의 프로토콜과 속도를 설정합니다.", true),
        ("NtripRtk", "NTRIP / RTK", "📡", "NTRIP 보정 정보를 받아 기체로 보냅니다.", true),
        ("Antenna", "GPS Antenna", "📍", "GPS 안테나의 기체 내 위치를 설정합니다.", true),
        ("InsPosition", "IMU Position", "🎯", "IMU의 기체 내 위치를 설정합니다.", true),
        ("Joystick", "Joystick", "🎮", "게임패드로 기체를 수동 조종합니다.", true),
        ("Gimbal", "Gimbal", "🎥", "짐벌 자세를 확인하고 조종합니다.", true),
        ("CompassMot", "CompassMot", "🧲", "모터 전류에 의한 지자기 간섭을 측정합니다.", true),
        ("SITL", "SITL Simulation", "🖥️", "시뮬레이터로 가상 기체를 실행합니다.", true),
    };

    private (string Section, string Title, string Icon, string Description, bool Config) CurrentSetupEntry =>
        SetupSections.FirstOrDefault(s => s.Section == CurrentSetupSection);

    public string SetupViewTitle => CurrentSetupEntry.Title ?? "Setup";
    public string SetupViewIcon => CurrentSetupEntry.Icon ?? "🛠️";
    public string SetupViewDescription => CurrentSetupEntry.Description ?? "왼쪽 목록에서 설정 항목을 선택하세요.";
    public string SetupCategoryTitle => CurrentSetupEntry.Section == null ? "" : CurrentSetupEntry.Config ? "Configuration" : "Setup";
    public bool ShowSetupPlaceholder => IsSetupView && CurrentSetupEntry.Section == null;
    public string SetupExpandedIcon => IsSetupExpanded ? "▾" : "▸";
    public string ConfigExpandedIcon => IsConfigExpanded ? "▾" : "▸";

    private bool IsSetupSectionShown(string section) => IsSetupView && CurrentSetupSection == section;
    public bool IsFrameTypeSelected => IsSetupSectionShown("FrameType");
    public bool IsAccelCalibSelected => IsSetupSectionShown("AccelCalib");
    public bool IsCompassSelected => IsSetupSectionShown("Compass");
    public bool IsRadioCalibSelected => IsSetupSectionShown("RadioCalib");
    public bool IsEscCalibSelected => IsSetupSectionShown("EscCalib");
    public bool IsFlightModesSelected => IsSetupSectionShown("FlightModes");
    public bool IsFailsafeSelected => IsSetupSectionShown("Failsafe");
    public bool IsHardwareIdSelected => IsSetupSectionShown("HardwareId");
    public bool IsGeoFenceSelected => IsSetupSectionShown("GeoFence");
    public bool IsPidTuningSelected => IsSetupSectionShown("PidTuning");
    public bool IsMotorTestSelected => IsSetupSectionShown("MotorTest");
    public bool IsBatteryMonitorSelected => IsSetupSectionShown("Battery");
    public bool IsServoOutputSelected => IsSetupSectionShown("ServoOutput");
    public bool IsSitlSelected => IsSetupSectionShown("SITL");
    public bool IsNtripRtkSelected => IsSetupSectionShown("NtripRtk");
    public bool IsAntennaSelected => IsSetupSectionShown("Antenna");
    public bool IsInsPositionSelected => IsSetupSectionShown("InsPosition");
    public bool IsSerialPortsSelected => IsSetupSectionShown("SerialPorts");
    public bool IsJoystickSelected => IsSetupSectionShown("Joystick");
    public bool IsGimbalSelected => IsSetupSectionShown("Gimbal");
    public bool IsCompassMotSelected => IsSetupSectionShown("CompassMot");

    /// <summary>
    /// Fills the Setup and Configuration lists of the sidebar. The items get no card, so building
    /// the menu creates none (cards stay lazy until their section opens); each item's selection is
    /// re-read whenever the setup view or section changes.
    /// </summary>
    private void InitializeSidebarMenuItems()
    {
        foreach (var s in SetupSections)
        {
            var item = new SidebarItemViewModel(s.Title, s.Icon, s.Section, () => IsSetupSectionShown(s.Section));
            (s.Config ? ConfigMenuItems : SetupMenuItems).Add(item);
        }
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IsSetupView) or nameof(CurrentSetupSection))
            {
                foreach (var item in SetupMenuItems.Concat(ConfigMenuItems))
                    item.NotifyStateChanged();
            }
        };
    }

    // --- IParametersViewModel ---
    public bool HasSearchText => !string.IsNullOrEmpty(SearchText);
    public bool HasGridSearchText => !string.IsNullOrEmpty(GridSearchText);
    public bool ShowParametersLoadingOverlay => IsConnected && !IsParametersReady;
    public bool IsWriteSelectedEnabled => IsConnected && SelectedGridItem is { IsParameter: true };
    public bool IsResetDefaultsEnabled => IsConnected;
    /// <summary>Live vehicle parameters can be written, unlike a log's.</summary>
    public bool ShowWriteActions => true;
    public bool IsGridFilterActive => SelectedGridFilter != "Show All";
    public bool IsOriginalFilterActive => SelectedGridFilter == "Diff from Original";
    public bool IsFileFilterActive => SelectedGridFilter == "Diff from File";
    public string ValueFilterBg => SelectedGridFilter == "Show All" ? "#5500FFC2" : "Transparent";
    public string OriginalFilterBg => IsOriginalFilterActive ? "#55FFD166" : "Transparent";
    public string FileFilterBg => IsFileFilterActive ? "#5538BDF8" : "Transparent";

    // --- Selected parameter range ---
    public string SelectedParamRangeText => (SelectedParamMin, SelectedParamMax) switch
    {
        (null, null) => "",
        (float min, null) => $"≥ {min:0.####}",
        (null, float max) => $"≤ {max:0.####}",
        (float min, float max) => $"{min:0.####} ~ {max:0.####}",
    };

    public bool IsSelectedValueOutOfRange =>
        float.TryParse(SelectedParamValueText, out float v)
        && (v < SelectedParamMin || v > SelectedParamMax);

    // --- Handlers ---
    /// <summary>Remembers a value sent to the vehicle until its echo confirms it.</summary>
    private void ApplyOptimisticParameterWrite(string name, float value)
    {
        lock (_optimisticWrites)
        {
            _optimisticWrites[name] = value;
        }
    }

    /// <summary>
    /// The vehicle never confirmed a write: its waiters are released as failed and the value is no
    /// longer treated as sent.
    /// </summary>
    private void OnParameterSetFailed(string name, float value)
    {
        if (_pendingWrites.TryRemove(name, out var tcs)) tcs.TrySetResult(false);
        lock (_optimisticWrites)
        {
            _optimisticWrites.Remove(name);
        }
        Dispatcher.UIThread.Post(() => StatusText = $"{name} = {value} 쓰기 실패: 기체가 응답하지 않았습니다.");
    }

    /// <summary>The AI column follows the assistant panel's expanded flag.</summary>
    private void OnAiAgentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AiAgentViewModel.IsAiPanelExpanded))
            RightColumnWidth = new GridLength(AiAgent.IsAiPanelExpanded ? _lastRightColumnWidth : 24);
    }

    // --- Win32 (system monitor; every call is guarded by OperatingSystem.IsWindows) ---
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    private static extern nint GetCurrentProcessHandle();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(nint process, out long creationTime, out long exitTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool K32GetProcessMemoryInfo(nint process, out PROCESS_MEMORY_COUNTERS counters, uint size);

    [DllImport("user32.dll")]
    private static extern int GetGuiResources(nint process, uint flags);
}
