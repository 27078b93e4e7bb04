/*
 * Holds the bindable state of the main view model and the constructor that wires the whole window
 * together. Each [ObservableProperty] field becomes a generated public property that raises change
 * notification. The [NotifyPropertyChangedFor] attributes also re-raise the named computed
 * properties, so bound views refresh them with the field. The constructor builds the MAVLink
 * service and subscribes its events, then creates the child view models, each given this instance.
 * It then starts metadata loading in the background, polls ports, creates the dispatcher timers
 * and loads the app config. It ends by queueing the system monitor to start at background
 * priority.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;
using System.Diagnostics;
using MAVLink;
using Avalonia;
using System.Net.Sockets;
using Mapsui.UI.Avalonia;
using Mapsui;
using SkiaSharp;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    /// <summary>
    /// Reusable alert list created with room for 8 items, so it does not need to grow while it
    /// holds up to eight entries.
    /// </summary>
    private readonly List<ActiveAlertItem> _activeAlertScratch = new(8);

    public ObservableCollection<CacheItemViewModel> CacheItems { get; } = new();
    /// <summary>
    /// Korean placeholder text ("calculating…") shown until a real cache total is assigned.
    /// </summary>
    [ObservableProperty] private string _cacheTotalText = "계산 중…";

    /// <summary>
    /// These four panel heights are plain auto-properties, so assigning them later raises no
    /// PropertyChanged and a bound view will not see the new value.
    /// </summary>
    public double FlightStatusPanelHeight { get; set; } = 180;
    public double HudPanelHeight { get; set; } = 200;
    public double LocationDetailsPanelHeight { get; set; } = 190;
    public double LogFlightStripHeight { get; set; } = 130;

    // Settings — NTRIP (form fields)
    [ObservableProperty] private string _ntripHost = "rts.ngii.go.kr";
    /// <summary>
    /// 2101 is the usual NTRIP caster port.
    /// </summary>
    [ObservableProperty] private int _ntripPort = 2101;
    [ObservableProperty] private string _ntripUsername = "";
    [ObservableProperty] private string _ntripPassword = "";
    [ObservableProperty] private string _ntripMountpoint = "VRS-RTCM31";
    [ObservableProperty] private string _ntripRtcmFilter = "";
    [ObservableProperty] private string _ntripForwardHost = "127.0.0.1";
    [ObservableProperty] private int _ntripForwardPort = 13320;
    [ObservableProperty] private int _ntripUdpInputPort = 13320;
    [ObservableProperty] private string _ntripUdpInputAllowedSource = "";
    /// <summary>
    /// A plain List, so only assigning a new list raises change notification; adding to or removing
    /// from the current list in place does not update bindings.
    /// </summary>
    [ObservableProperty] private List<string> _ntripAvailableMountpoints = new();

    // Settings — Relay
    [ObservableProperty] private string _relayBaseUrl = "https://relay-server.example/relay/";
    [ObservableProperty] private string _relayDeviceCode = "";

    // Settings — MAVLink display
    [ObservableProperty] private double _mavLinkFontSize = 12;

    // Settings — Toolbar / UI
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBarLabelFontSize))]
    private double _statusBarFontSize = 13;
    [ObservableProperty] private bool _keepHudAspectRatio = true;
    [ObservableProperty] private int _mouseWheelSensitivity = 7;
    [ObservableProperty] private string _what3WordsApiKey = string.Empty;
    [ObservableProperty] private string _vWorldApiKey = string.Empty;

    // --- Connection Fields ---
    [ObservableProperty] private string _greeting = "ArduPilot Parameter Tool";
    /// <summary>
    /// The entries are matched as exact strings; the default of SelectedConnectionType below must
    /// equal one of them.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _connectionTypes = new()
    {
        "Serial (COM)",
        "TCP Network",
        "UDP Network"
    };
    /// <summary>
    /// Changing the connection type re-raises CanConnect and re-queries ConnectCommand's
    /// CanExecute, so the connect button re-enables or disables at once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private string _selectedConnectionType = "Serial (COM)";
    /// <summary>
    /// Kept as its own field rather than computed from SelectedConnectionType; its default of true
    /// matches the default "Serial (COM)" selection.
    /// </summary>
    [ObservableProperty] private bool _isSerialConnection = true;

    [ObservableProperty] private ObservableCollection<PortInfo> _ports = new();
    [ObservableProperty] private ObservableCollection<int> _baudRates = new()
    {
        9600,
        19200,
        38400,
        57600,
        115200,
        230400,
        460800,
        500000,
        921600
    };
    /// <summary>
    /// The default 115200 is one of the BaudRates entries, so the combo box starts with a matching
    /// item selected.
    /// </summary>
    [ObservableProperty] private int _selectedBaudRate = 115200;
    [ObservableProperty] private string _portComboBoxBackground = "#25252B";

    // --- Network Fields ---
    [ObservableProperty] private string _tcpHost = "127.0.0.1";
    [ObservableProperty] private int _tcpPort = 5762;
    [ObservableProperty] private string _udpHost = "127.0.0.1";
    /// <summary>
    /// 14550 is the conventional UDP port on which MAVLink ground stations listen.
    /// </summary>
    [ObservableProperty] private int _udpPort = 14550;

    [ObservableProperty]
    private ObservableCollection<RecentConnection> _recentNetworkConnections = new();

    private readonly object _telemetryLock = new();
    /// <summary>
    /// Live parameter values by name, safe to read from several threads. The default key comparer
    /// is case-sensitive, unlike the pending-write and optimistic-write maps, which ignore case.
    /// </summary>
    private readonly ConcurrentDictionary<string, float> _parameters = new();
    /// <summary>
    /// Measures how long a parameter load takes; the 100 ms timer created in the constructor
    /// refreshes LoadElapsedText from it.
    /// </summary>
    private readonly Stopwatch _paramLoadStopwatch = new();

    /// <summary>
    /// Starts as an empty array rather than null, so code that reads it before the first port scan
    /// gets an empty set of names.
    /// </summary>
    private string[] _lastPorts = Array.Empty<string>();

    /// <summary>
    /// Each parameter name maps to a completion source that a waiting caller can await for a bool
    /// result. Names are matched regardless of case, so "ATC_RAT_RLL_P" and "atc_rat_rll_p" share
    /// one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pendingWrites =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Like _pendingWrites, but the completion source carries a float value; lookups also ignore
    /// case.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<float>> _pendingWriteEchoes =
        new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty] private bool _useMavLinkFtp = true;

    [ObservableProperty] private string _relayGcsToken = string.Empty;

    // --- Hotkeys (Settings) ---
    [ObservableProperty] private string _writeAllHotkey = "Ctrl+S";
    [ObservableProperty] private string _rebootHotkey = "Ctrl+R";
    [ObservableProperty] private string _searchHotkey = "Ctrl+F";
    [ObservableProperty] private string _openFileHotkey = "Ctrl+O";
    [ObservableProperty] private string _resetDefaultsHotkey = "Ctrl+D";

    // --- Status Bar ---
    [ObservableProperty] private string _statusText = "Disconnected";
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _loadElapsedText = "00:00.0";
    [ObservableProperty] private string _ftpProgressText = "";

    /// <summary>
    /// Filled from the saved config; the constructor only builds the default items when
    /// LoadAppConfig leaves this empty.
    /// </summary>
    public ObservableCollection<StatusItemViewModel> StatusItems { get; } = new();

    private readonly object _phaseLogSync = new();

    public ObservableCollection<FavoriteLocation> Favorites { get; } = new();

    /// <summary>
    /// DateTime.MinValue marks "never"; subtracting it from the current time gives a span far
    /// larger than any real interval.
    /// </summary>
    private DateTime _lastHealthUpdateUtc = DateTime.MinValue;

    // --- Vehicle Health & Link Quality ---
    [ObservableProperty] private string _preArmStatusText = "—";
    /// <summary>
    /// "#8A8A94" is the neutral grey that these health, link and battery fields show before any
    /// data arrives.
    /// </summary>
    [ObservableProperty] private string _preArmStatusColor = "#8A8A94";
    [ObservableProperty] private string _sensorHealthSummary = "—";
    [ObservableProperty] private string _sensorHealthSummaryColor = "#8A8A94";
    public ObservableCollection<SensorHealthItem> SensorHealthItems { get; } = new();
    public ObservableCollection<PreArmMessage> PreArmMessages { get; } = new();

    [ObservableProperty] private string _linkQualityText = "—";
    [ObservableProperty] private string _linkQualityStateText = "—";
    [ObservableProperty] private string _linkQualityColor = "#8A8A94";
    /// <summary>
    /// Korean default text: no telemetry link information yet.
    /// </summary>
    [ObservableProperty] private string _linkQualityDetail = "텔레메트리 링크 정보 없음";
    [ObservableProperty] private string _batteryConsumedText = "—";
    [ObservableProperty] private string _batteryRemainingText = "—";
    [ObservableProperty] private string _batteryEnduranceText = "—";
    [ObservableProperty] private string _batteryEnduranceColor = "#8A8A94";
    [ObservableProperty] private string _homeDistanceText = "—";
    [ObservableProperty] private string _returnMarginText = "—";
    [ObservableProperty] private string _returnMarginColor = "#8A8A94";
    /// <summary>
    /// Korean default text: no battery remaining information yet.
    /// </summary>
    [ObservableProperty] private string _batteryEnduranceDetail = "배터리 잔량 정보 없음";

    // --- MavLink Inspector UI ---
    public ObservableCollection<MavLinkMessageLog> MavLinkMessages { get; } = new();

    // --- Waypoint Support ---
    public List<string> WaypointCommands { get; } = new()
    {
        "WAYPOINT", "TAKEOFF", "RETURN_TO_LAUNCH", "ARC_WAYPOINT", "ATTITUDE_TIME",
        "DELAY", "GUIDED_ENABLE", "LAND", "LOITER_TIME", "LOITER_TURNS", "LOITER_UNLIM",
        "PAYLOAD_PLACE", "SCRIPT_TIME", "DO_SEND_SCRIPT_MESSAGE", "SPLINE_WAYPOINT",
        "IMAGE_START_CAPTURE", "IMAGE_STOP_CAPTURE", "SET_CAMERA_ZOOM", "SET_CAMERA_FOCUS",
        "SET_CAMERA_SOURCE", "VIDEO_START_CAPTURE", "VIDEO_STOP_CAPTURE", "DO_AUX_FUNCTION",
        "DO_CHANGE_SPEED", "DO_DIGICAM_CONFIGURE", "DO_DIGICAM_CONTROL", "DO_ENGINE_CONTROL",
        "DO_GIMBAL_MANAGER_PITCHYAW", "DO_GRIPPER", "DO_GUIDED_LIMITS", "DO_JUMP", "JUMP_TAG",
        "DO_JUMP_TAG", "DO_LAND_START", "DO_RETURN_PATH_START", "DO_MOUNT_CONTROL", "DO_PARACHUTE",
        "DO_REPEAT_RELAY", "DO_REPEAT_SERVO", "DO_SET_CAM_TRIGG_DIST", "DO_SET_HOME", "DO_SET_RELAY",
        "DO_SET_RESUME_REPEAT_DIST", "DO_SET_ROI", "DO_SET_ROI_LOCATION", "DO_SET_ROI_NONE",
        "DO_SET_SERVO", "DO_SPRAYER", "DO_WINCH", "CONDITION_DELAY", "CONDITION_DISTANCE",
        "CONDITION_YAW", "LOITER_TO_ALT", "VTOL_TAKEOFF", "VTOL_LAND", "DO_VTOL_TRANSITION",
        "ALTITUDE_WAIT", "CONTINUE_AND_CHANGE_ALT", "DO_INVERTED_FLIGHT", "DO_FENCE_ENABLE",
        "DO_AUTOTUNE_ENABLE", "SET_YAW_SPEED", "DO_SET_REVERSE"
    };
    /// <summary>
    /// Mission items currently being edited; being observable, additions and removals reach the
    /// bound list at once.
    /// </summary>
    public ObservableCollection<WaypointItem> Waypoints { get; } = new();

    [ObservableProperty] private bool _showElevationProfile = true;
    /// <summary>
    /// Altitude frame choices offered for each waypoint, as display strings.
    /// </summary>
    public List<string> WaypointFrames { get; } = new() { "Relative", "Absolute", "Terrain" };

    // --- Layout ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionColumnWidth))]
    [NotifyPropertyChangedFor(nameof(WorkspaceColumnWidth))]
    [NotifyPropertyChangedFor(nameof(SplitterColumnWidth))]
    [NotifyPropertyChangedFor(nameof(BothPanelsExpanded))]
    [NotifyPropertyChangedFor(nameof(IsSidebarExpanded))]
    [NotifyPropertyChangedFor(nameof(LeftColumnMinWidth))]
    [NotifyPropertyChangedFor(nameof(ConnectionMinWidth))]
    private bool _isLeftPanelExpanded = true;

    /// <summary>좌측 패널 고정(true) 상태.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LeftPanelPinIcon))]
    [NotifyPropertyChangedFor(nameof(LeftPanelPinTooltip))]
    private bool _isLeftPanelPinned = true;
    // --- VS Code style sidebar / resizable panels ---
    private double _expandedSidebarWidth = 285;
    /// <summary>
    /// The sidebar width values start at 285, equal to the connection column's initial width, so
    /// the stored and live widths agree before the first resize.
    /// </summary>
    private GridLength _leftColumnWidth = new GridLength(285);
    private double _leftPanelWidth = 285;
    private double _lastConnectionWidth = 285;
    /// <summary>
    /// Starts equal to WorkspaceColumnWidth's initial 259.
    /// </summary>
    private double _lastWorkspaceWidth = 259;
    /// <summary>
    /// Starts equal to MiddleColumnWidth's initial 320.
    /// </summary>
    private double _lastMiddleColumnWidth = 320;

    /// <summary>
    /// A new connection width re-raises SplitterColumnWidth and BothPanelsExpanded, which depend on
    /// this column.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SplitterColumnWidth))]
    [NotifyPropertyChangedFor(nameof(BothPanelsExpanded))]
    private GridLength _connectionColumnWidth = new GridLength(285);
    /// <summary>
    /// Same dependents as the connection column, so either column changing refreshes the splitter
    /// and the both-expanded flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SplitterColumnWidth))]
    [NotifyPropertyChangedFor(nameof(BothPanelsExpanded))]
    private GridLength _workspaceColumnWidth = new GridLength(259);
    [ObservableProperty] private GridLength _middleColumnWidth = new GridLength(320);
    private double _lastRightColumnWidth = 320;
    /// <summary>
    /// The right column starts at a narrow 24 pixels, while the remembered width above holds 320
    /// for when it is widened.
    /// </summary>
    private GridLength _rightColumnWidth = new GridLength(24);

    /// <summary>
    /// Korean default: edit the mission and upload it to the vehicle.
    /// </summary>
    [ObservableProperty] private string _planStatusText = "임무를 편집하고 기체로 업로드하세요.";

    /// <summary>
    /// Initial split ratio of 0.6, e.g. a 1000-pixel plan area gives 600 pixels to the map.
    /// </summary>
    private double _planMapSplitRatio = 0.6;

    private double _planElevationProfileHeight = 150;

    // --- Vehicle Setup ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SetupViewTitle))]
    [NotifyPropertyChangedFor(nameof(SetupCategoryTitle))]
    [NotifyPropertyChangedFor(nameof(SetupViewIcon))]
    [NotifyPropertyChangedFor(nameof(SetupViewDescription))]
    [NotifyPropertyChangedFor(nameof(IsFrameTypeSelected))]
    [NotifyPropertyChangedFor(nameof(IsAccelCalibSelected))]
    [NotifyPropertyChangedFor(nameof(IsCompassSelected))]
    [NotifyPropertyChangedFor(nameof(IsRadioCalibSelected))]
    [NotifyPropertyChangedFor(nameof(IsEscCalibSelected))]
    [NotifyPropertyChangedFor(nameof(IsFlightModesSelected))]
    [NotifyPropertyChangedFor(nameof(IsFailsafeSelected))]
    [NotifyPropertyChangedFor(nameof(IsHardwareIdSelected))]
    [NotifyPropertyChangedFor(nameof(IsGeoFenceSelected))]
    [NotifyPropertyChangedFor(nameof(IsPidTuningSelected))]
    [NotifyPropertyChangedFor(nameof(IsMotorTestSelected))]
    [NotifyPropertyChangedFor(nameof(IsBatteryMonitorSelected))]
    [NotifyPropertyChangedFor(nameof(IsServoOutputSelected))]
    [NotifyPropertyChangedFor(nameof(IsSitlSelected))]
    [NotifyPropertyChangedFor(nameof(IsNtripRtkSelected))]
    [NotifyPropertyChangedFor(nameof(IsAntennaSelected))]
    [NotifyPropertyChangedFor(nameof(IsInsPositionSelected))]
    [NotifyPropertyChangedFor(nameof(IsSerialPortsSelected))]
    [NotifyPropertyChangedFor(nameof(IsJoystickSelected))]
    [NotifyPropertyChangedFor(nameof(IsGimbalSelected))]
    [NotifyPropertyChangedFor(nameof(IsCompassMotSelected))]
    [NotifyPropertyChangedFor(nameof(ShowSetupPlaceholder))]
    private string _currentSetupSection = "";

    /// <summary>
    /// Toggling either sidebar group re-raises its expand or collapse icon.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SetupExpandedIcon))] private bool _isSetupExpanded = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ConfigExpandedIcon))] private bool _isConfigExpanded = true;

    /// <summary>
    /// Both menu collections start empty and are filled by InitializeSidebarMenuItems during
    /// construction.
    /// </summary>
    public ObservableCollection<SidebarItemViewModel> SetupMenuItems { get; } = new();

    public ObservableCollection<SidebarItemViewModel> ConfigMenuItems { get; } = new();

    // --- Parameters ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearchText))]
    private string _searchText = string.Empty;

    /// <summary>
    /// Typing here only re-raises HasGridSearchText; the grid refilter itself is deferred by the
    /// 250 ms grid debounce timer.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGridSearchText))]
    private string _gridSearchText = string.Empty;

    [ObservableProperty] private ObservableCollection<string> _gridFilterOptions = new() { "Show All", "Diff from Original", "Diff from File" };
    /// <summary>
    /// The default "Show All" must match an entry of GridFilterOptions exactly. Changing the filter
    /// re-raises the three background brushes and the three active flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValueFilterBg))]
    [NotifyPropertyChangedFor(nameof(OriginalFilterBg))]
    [NotifyPropertyChangedFor(nameof(FileFilterBg))]
    [NotifyPropertyChangedFor(nameof(IsOriginalFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsFileFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsGridFilterActive))]
    private string _selectedGridFilter = "Show All";

    /// <summary>
    /// Replaced or refilled by RebuildTree, which the search debounce and metadata-change handlers
    /// call.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ParameterTreeNodeViewModel> _parameterTree = new();

    // --- Vehicle Status bar ---
    [ObservableProperty] private string _droneId = "N/A";
    [ObservableProperty] private string _modifiedCountColor = "#8E8E9F";
    [ObservableProperty] private string _writeProgressText = "";

    /// <summary>
    /// Refilled by UpdateGridParameters for the selected node, including after each settled grid
    /// search.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ParameterTreeNodeViewModel> _gridParameters = new();

    [ObservableProperty] private string _selectedParamName = "";
    [ObservableProperty] private string _selectedParamDefault = "";
    [ObservableProperty] private string _selectedParamDisplayName = "";
    [ObservableProperty] private string _selectedParamDescription = "";
    [ObservableProperty] private string _selectedParamUnits = "";
    /// <summary>
    /// Editing the value text re-raises IsSelectedValueOutOfRange, so the out-of-range cue follows
    /// every keystroke.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectedValueOutOfRange))]
    private string _selectedParamValueText = "";
    public ObservableCollection<ParameterOption> EnumOptions { get; } = new();
    public ObservableCollection<BitmaskItemViewModel> BitmaskItems { get; } = new();

    // --- Parameter list completeness tracking ---
    private readonly HashSet<ushort> _receivedParamIndices = new();

    // --- Optimistic write tracking ---
    private readonly Dictionary<string, float?> _optimisticWrites =
        new(StringComparer.OrdinalIgnoreCase);

    // --- ParamMeta cache ---
    private readonly Dictionary<string, ParamMetaSnapshot> _paramMetaCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lock object paired with the plain Dictionary cache above. Dictionary does not support
    /// concurrent writers, so access from more than one thread needs to hold it.
    /// </summary>
    private readonly object _paramMetaCacheLock = new();

    // --- Setup Config ---
    [ObservableProperty] private ObservableCollection<string> _droneClassOptions = new() { "RockED1", "RockMini" };
    [ObservableProperty] private ObservableCollection<string> _fcOptions = new() { "RockMini", "RockED1" };

    // --- File Compare ---
    private List<string> _fileUnmatched = new();

    // --- Undo / Redo ---
    private readonly Stack<ParameterUndoAction> _paramUndoStack = new();
    /// <summary>
    /// Paired with the undo stack; both are plain stacks, not thread-safe, so both need to be used
    /// from one thread.
    /// </summary>
    private readonly Stack<ParameterUndoAction> _paramRedoStack = new();

    // --- Parameter suggestions ---
    private readonly Lazy<ParameterSuggestionService> _parameterSuggestionService = new(() => new ParameterSuggestionService());

    // --- Bottom status bar: CPU / memory monitor ---
    [ObservableProperty] private string _processMemoryText = "0 MB";
    [ObservableProperty] private string _systemMemoryText = "0 GB";
    [ObservableProperty] private string _cpuStatusText = "0% (0%)";
    [ObservableProperty] private string _memoryStatusText = "0% (0%)";
    [ObservableProperty] private string _cpuTooltipText = "CPU Usage";
    [ObservableProperty] private string _memoryTooltipText = "Memory Usage";
    /// <summary>
    /// Changing the speed string re-raises all four Is… flags, so exactly one of them reads true
    /// for each of the four listed values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateSpeedHigh))]
    [NotifyPropertyChangedFor(nameof(IsUpdateSpeedNormal))]
    [NotifyPropertyChangedFor(nameof(IsUpdateSpeedLow))]
    [NotifyPropertyChangedFor(nameof(IsUpdateSpeedPaused))]
    private string _updateSpeed = "Normal"; // "High" | "Normal" | "Low" | "Paused"

    /// <summary>
    /// Starts true; the constructor does not start the system-monitor timer itself but queues
    /// StartSystemMonitor at background priority.
    /// </summary>
    private bool _deferSysMonitorStart = true;

    // Delta accumulators for CPU% calculation
    private TimeSpan _lastProcessCpuTime = TimeSpan.Zero;
    /// <summary>
    /// MinValue here marks that no earlier CPU sample exists yet to take a difference from.
    /// </summary>
    private DateTime _lastProcessSampleTime = DateTime.MinValue;

    [ObservableProperty] private string _flightMode = "—";
    /// <summary>
    /// -1 holds no mission item, since mission sequence numbers start at 0.
    /// </summary>
    [ObservableProperty] private int _currentMissionSeq = -1;
    [ObservableProperty] private string _hudAlertText = string.Empty;
    [ObservableProperty] private int _hudAlertSeverity = 6;

    private byte _cachedFlightModeVehicleType = 255;
    /// <summary>
    /// -1 cannot equal any satellite count or fix type reported, so these read as "nothing seen
    /// yet" and the first real reading always differs.
    /// </summary>
    private int _lastGps1Sats = -1, _lastGps1Fix = -1;
    private int _lastGps2Sats = -1, _lastGps2Fix = -1;
    [ObservableProperty] private string _gps1Text = "—";
    [ObservableProperty] private string _gps1Color = "#8E8E9F";
    [ObservableProperty] private string _gps2Text = "—";
    [ObservableProperty] private string _gps2Color = "#8E8E9F";

    /// <summary>
    /// Each battery and alert keeps its own tracker instance, so state from one never mixes with
    /// another.
    /// </summary>
    private readonly BatteryAlarmState _battery1Alarm = new();
    private readonly BatteryAlarmState _battery2Alarm = new();
    private readonly EscalationTracker _systemStatusAlert = new();
    private readonly EscalationTracker _gpsFixAlert = new();
    private DateTime _gpsAnnouncedTime = DateTime.MinValue;
    /// <summary>
    /// Halving long.MinValue leaves room for a later "now minus this" subtraction. For example,
    /// 1000 − (long.MinValue / 2) is about 4.6×10^18, within long's range, whereas 1000 −
    /// long.MinValue would overflow.
    /// </summary>
    private long _lastGcsModeAckMs = long.MinValue / 2;
    /// <summary>
    /// Airspace zone IDs the vehicle is currently inside; a set, so each zone is held once.
    /// </summary>
    private readonly HashSet<string> _currentAirspaceZoneIds = new();
    private DateTime _lastAirspaceWarningTime = DateTime.MinValue;

    // EKF / Vibration status
    [ObservableProperty] private string _ekfStatusText = "—";
    [ObservableProperty] private string _ekfStatusColor = "#8A8A94";
    [ObservableProperty] private string _vibrationStatusText = "—";
    [ObservableProperty] private string _vibrationStatusColor = "#8A8A94";

    private DateTime _lastEkfWarningTime = DateTime.MinValue;
    private DateTime _lastVibeWarningTime = DateTime.MinValue;

    // FLTMODE channel PWM cache
    private int _lastFltModeSlot = -1;
    /// <summary>
    /// 65535 is ushort.MaxValue, far outside the PWM range an RC channel reports, so the first real
    /// reading always differs from it.
    /// </summary>
    private ushort _lastFltModePwm = 65535;
    /// <summary>
    /// -1 means no flight-mode channel has been cached yet.
    /// </summary>
    private int _lastFltModeChannel = -1;

    // --- Dual GPS tooltips with hardware info ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Gps1HwTooltip))]
    private string _gps1HardwareInfo = "";
    /// <summary>
    /// Setting hardware text re-raises the matching tooltip; the GPS1 field does the same for
    /// Gps1HwTooltip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Gps2HwTooltip))]
    private string _gps2HardwareInfo = "";
    /// <summary>
    /// Per-receiver satellite lists, kept separate so the two GPS units never share entries.
    /// </summary>
    public ObservableCollection<GpsSatelliteStatus> Gps1Satellites { get; } = new();
    public ObservableCollection<GpsSatelliteStatus> Gps2Satellites { get; } = new();

    // --- GPS stream request chain ---
    private Task _gpsStreamRequestChain = Task.CompletedTask;

    // --- Command send chain ---
    private readonly object _commandSendChainLock = new();
    /// <summary>
    /// Starts as an already-completed task, so the first command chained onto it runs without
    /// waiting. Reassigning the chain is guarded by _commandSendChainLock.
    /// </summary>
    private Task _commandSendChain = Task.CompletedTask;

    /// <summary>
    /// A plain List, so callers on different threads would need their own synchronisation.
    /// </summary>
    private readonly List<PendingCommand> _pendingCommands = new();

    /// <summary>
    /// speechService is optional; a null argument is replaced by a NullSpeechService below, so
    /// AiAgent always receives a non-null speech service.
    /// </summary>
    public MainViewModel(ISpeechService speechService = null)
    {
        _mavLinkService = new MavLinkService();
        // Handlers are attached right after the service is built and before RefreshPorts or any
        // timer, so no connection event can be raised without a subscriber.
        _mavLinkService.ConnectionStateChanged += OnConnectionStateChanged;
        _mavLinkService.ParameterReceived += OnParameterReceived;
        _mavLinkService.ParameterSetFailed += OnParameterSetFailed;
        _mavLinkService.VehicleRebootDetected += OnVehicleRebootDetected;
        // The event may fire off the UI thread, so the status text is set inside
        // Dispatcher.UIThread.Post. Korean text: connected, but no HEARTBEAT came from the vehicle
        // so the link was closed; check the address, port and link settings.
        _mavLinkService.NoVehicleDetected += () => Dispatcher.UIThread.Post(() =>
        {
            StatusText = "연결은 되었으나 기체 응답(HEARTBEAT)이 없어 연결을 종료했습니다. 주소·포트·통신 설정을 확인하세요.";
        });
        _mavLinkService.FtpDownloadProgressChanged += OnFtpDownloadProgressChanged;
        _mavLinkService.FtpParamFallbackAnnounced += OnFtpParamFallbackAnnounced;
        _mavLinkService.MavlinkSystemDetected += OnMavlinkSystemDetected;
        _mavLinkService.TelemetryReceived += OnTelemetryReceived;
        _mavLinkService.PacketReceived += OnMavLinkPacketReceived;
        _mavLinkService.Tlog.RecordingFailed += OnTlogRecordingFailed;

        Replay = new LogReplayViewModel();
        Replay.StateReset += OnReplayStateReset;
        Replay.ActiveChanged += OnReplayActiveChanged;

        // The joystick gets lambdas, not copies, so each call reads the current blocked, armed and
        // parameters-ready state at that moment.
        Joystick = new JoystickControllerViewModel(_mavLinkService);
        Joystick.IsBlocked = () => IsVehicleControlBlocked;
        Joystick.IsArmed = () => IsArmed;
        Joystick.ParametersReady = () => IsParametersReady;
        // Returns null when the parameter has not been received, so callers can tell a missing
        // value from a real 0.
        Joystick.GetParameter = name => _parameters.TryGetValue(name, out var value) ? value : null;
        Joystick.Notice += msg => Dispatcher.UIThread.Post(() => { StatusText = msg; });

        var speech = speechService ?? new NullSpeechService();
        // AiAgent, MapSearch, Firmware, DataFlashLog, Setup, Plan and RtspCamera all receive this
        // instance and can read its state.
        AiAgent = new AiAgentViewModel(this, speech);
        AiAgent.PropertyChanged += OnAiAgentPropertyChanged;
        MapSearch = new MapSearchCardViewModel(this);
        Firmware = new FirmwareViewModel(this);
        DataFlashLog = new DataFlashLogViewModel(this);
        // StartupTimeline.Mark records a labelled step, so the constructor's phases can be timed
        // one after another.
        StartupTimeline.Mark("  vm: agent/firmware/log");
        Setup = new SetupViewModel(this);
        StartupTimeline.Mark("  vm: SetupViewModel (lazy)");
        InitializeSidebarMenuItems();
        StartupTimeline.Mark("  vm: 18 setup cards");
        Plan = new PlanViewModel(this);
        RtspCamera = new RtspCameraViewModel(this);
        StartupTimeline.Mark("  vm: plan/rtsp");

        _metadataService = new ParameterMetadataService();
        // Metadata loading runs on the thread pool without being awaited, so the constructor
        // carries on while it loads.
        _ = Task.Run(async () => await _metadataService.InitializeAsync());
        // The change handler hops to the UI thread and only rebuilds the tree while connected;
        // when disconnected, new metadata has no visible effect until a later rebuild.
        _metadataService.MetadataChanged += () => Dispatcher.UIThread.Post(() =>
        {
            if (IsConnected)
                RebuildTree();
        });

        // Raised before RefreshPorts and LoadAppConfig run, so code that checks it can tell it is
        // running during start-up loading.
        _isConfigLoading = true;
        RefreshPorts();
        StartupTimeline.Mark("  vm: RefreshPorts");

        // The 1 s port-polling timer is not started here; UpdatePortRefreshTimerState decides
        // whether it runs.
        _portRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _portRefreshTimer.Tick += OnPortRefreshTimerTick;
        // Every property change re-runs the polling check, so the timer can start or stop as
        // conditions change.
        PropertyChanged += OnPortPollingConditionChanged;
        UpdatePortRefreshTimerState();

        // Watches the async command's IsRunning. When a disconnect starts, it records that the
        // user asked for it and stops the link-lost reminder before the link actually drops.
        DisconnectCommand.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "IsRunning" && DisconnectCommand.IsRunning)
            {
                _userDisconnectRequested = true;
                StopLinkLostReminder();
            }
        };

        // 33 ms gives about 30 ticks per second (1000 / 33 ≈ 30.3). This timer starts at once,
        // unlike the others.
        _telemetryUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _telemetryUpdateTimer.Tick += OnTelemetryUpdateTimerTick;
        _telemetryUpdateTimer.Start();

        _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // A one-shot debounce: the tick stops the timer first, then compares the trimmed text. For
        // example, "ATC " after "ATC" trims equal and skips RebuildTree, but the config is still
        // saved.
        _searchDebounceTimer.Tick += (s, e) =>
        {
            _searchDebounceTimer.Stop();
            var search = SearchText.Trim();
            if (search != _lastDebouncedSearch)
            {
                _lastDebouncedSearch = search;
                RebuildTree();
            }
            SaveAppConfig();
        };

        _gridSearchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Same debounce pattern for the grid search; a changed trimmed term refilters only the
        // grid for SelectedNode, not the whole tree.
        _gridSearchDebounceTimer.Tick += (s, e) =>
        {
            _gridSearchDebounceTimer.Stop();
            var gridSearch = GridSearchText.Trim();
            if (gridSearch != _lastDebouncedGridSearch)
            {
                _lastDebouncedGridSearch = gridSearch;
                UpdateGridParameters(SelectedNode);
            }
            SaveAppConfig();
        };

        // Created but not started; StartSystemMonitor, queued at the end of the constructor, is
        // what runs it.
        _sysMonitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _sysMonitorTimer.Tick += OnSysMonitorTimerTick;

        // Updates the load timer text ten times a second while it runs.
        _paramLoadElapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _paramLoadElapsedTimer.Tick += (s, e) => UpdateLoadElapsedText();

        // Loads the saved settings after every field default and timer exists, so values from the
        // config replace the defaults set above.
        LoadAppConfig();
        if (StatusItems.Count == 0)
            InitStatusItems(null, null);

        // Background priority puts the monitor start behind input and rendering work already
        // queued on the UI thread.
        Dispatcher.UIThread.Post(StartSystemMonitor, DispatcherPriority.Background);
        StartupTimeline.Mark("  vm: LoadAppConfig + timers");
    }
}
