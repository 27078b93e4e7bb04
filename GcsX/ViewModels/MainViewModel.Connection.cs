using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;
using Avalonia.Threading;
using SkiaSharp;
using Mapsui.Nts;
using System.Text.Json.Serialization;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    private void MergeIntoAppConfig(AppConfig config, AppConfigSnapshot snapshot)
    {
        config.SelectedConnectionType = SelectedConnectionType;
        // LastUsedPort wins when set. The "Select Port" placeholder is never written, so choosing
        // it keeps whatever port the config already held.
        config.SelectedPort = LastUsedPort ?? (SelectedPort != "Select Port" ? SelectedPort : config.SelectedPort);
        config.SelectedBaudRate = SelectedBaudRate;
        config.TcpHost = TcpHost;
        config.TcpPort = TcpPort;
        config.UdpHost = UdpHost;
        config.UdpPort = UdpPort;
        config.RecentTcpConnections = snapshot.RecentTcpConnections;
        config.RecentUdpConnections = snapshot.RecentUdpConnections;
        config.UseMavLinkFtp = UseMavLinkFtp;
        config.EnableControlPipe = EnableControlPipe;
        config.RelayGcsToken = RelayGcsToken;
        config.NtripHost = NtripHost;
        config.NtripPort = NtripPort;
        config.NtripUsername = NtripUsername;
        config.NtripPassword = NtripPassword;
        config.NtripMountpoint = NtripMountpoint;
        config.NtripUseTls = NtripUseTls;
        config.NtripRtcmFilter = NtripRtcmFilter;
        config.NtripForwardEnabled = NtripForwardEnabled;
        config.NtripForwardHost = NtripForwardHost;
        config.NtripForwardPort = NtripForwardPort;
        config.NtripUdpInputEnabled = NtripUdpInputEnabled;
        config.NtripUdpInputPort = NtripUdpInputPort;
        config.NtripUdpInputAllowedSource = NtripUdpInputAllowedSource;
        config.NtripAvailableMountpoints = NtripAvailableMountpoints;
        config.RelayBaseUrl = RelayBaseUrl;
        config.RelayDeviceCode = RelayDeviceCode;
        config.SearchText = SearchText;
        config.GridSearchText = GridSearchText;
        config.SelectedGridFilter = SelectedGridFilter;
        config.LastDirectory = LastDirectory;
        config.LogDownloadDirectory = LogDownloadDirectory;
        config.IsKorean = IsKoreanLanguage;
        config.IsLightTheme = IsLightTheme;
        config.WriteAllHotkey = WriteAllHotkey;
        config.RebootHotkey = RebootHotkey;
        config.SearchHotkey = SearchHotkey;
        config.OpenFileHotkey = OpenFileHotkey;
        config.ResetDefaultsHotkey = ResetDefaultsHotkey;
        config.StatusItemOrder = snapshot.StatusItemOrder;
        config.HiddenStatusItems = snapshot.HiddenStatusItems;
        config.GcpModelId = AiAgent.GcpModelId;
        config.GroqModelId = AiAgent.GroqModelId;
        config.ThinkingLevel = AiAgent.ThinkingLevel;
        config.ChatFontSize = AiAgent.ChatFontSize;
        config.MavLinkFontSize = MavLinkFontSize;
        config.StatusBarFontSize = StatusBarFontSize;
        config.What3WordsApiKey = What3WordsApiKey;
        config.VWorldApiKey = VWorldApiKey;
        config.ApiKey = AiAgent.ApiKey;
        config.GroqApiKey = AiAgent.GroqApiKey;
        config.OAuthClientId = AiAgent.OAuthClientId;
        config.OAuthRefreshToken = AiAgent.OAuthRefreshToken;
        config.AiProvider = AiAgent.AiProvider;
        config.AisServerMode = AiAgent.AisServerMode;
        config.OpenRouterApiKey = AiAgent.OpenRouterApiKey;
        config.OpenRouterModelId = AiAgent.OpenRouterModelId;
        config.UseDefaultOpenRouter = AiAgent.UseDefaultOpenRouter;
        config.IsAiPanelExpanded = AiAgent.IsAiPanelExpanded;
        config.UpdateSpeed = UpdateSpeed;
        config.IsLeftPanelPinned = IsLeftPanelPinned;
        config.IsWorkspaceExpanded = IsWorkspaceExpanded;
        config.IsFlightView = IsFlightView;
        config.IsSetupView = IsSetupView;
        config.IsPlanView = IsPlanView;
        config.KeepHudAspectRatio = KeepHudAspectRatio;
        config.MouseWheelSensitivity = MouseWheelSensitivity;
        config.FlightStatusPanelHeight = FlightStatusPanelHeight;
        config.HudPanelHeight = HudPanelHeight;
        config.LocationDetailsPanelHeight = LocationDetailsPanelHeight;
        config.LocationDetailsPanelCollapsed = LocationDetailsPanelCollapsed;
        config.FlightPanelOrder = FlightPanelOrder;
        config.LogFlightStripHeight = LogFlightStripHeight;
        config.LogFlightMessageWidth = LogFlightMessageWidth;
        config.Favorites = snapshot.Favorites;
        config.RtspUrls = snapshot.RtspUrls;
        config.UseZeroCopyHwdec = RtspCamera.UseZeroCopyHwdec;
        config.RtspVideoBandHeight = RtspCamera.VideoBandHeight;
        config.LastRtspUrl = RtspCamera.SelectedRtspUrl;
        config.RtspSessions = snapshot.RtspSessions;
        config.PlanMapSplitRatio = PlanMapSplitRatio;
        config.PlanElevationProfileHeight = PlanElevationProfileHeight;
        config.WorkspaceSidebarWidth = _lastWorkspaceWidth;
        config.ParameterTreeColumnWidth = _lastMiddleColumnWidth;
        config.PlanGridColumnWidths = PlanGridColumnWidths;
        config.HardwareIdGridColumnWidths = HardwareIdGridColumnWidths;
        config.CurrentSetupSection = CurrentSetupSection;
        config.IsSetupExpanded = IsSetupExpanded;
        config.IsConfigExpanded = IsConfigExpanded;
        config.LastSelectedParameterPath = LastSelectedParameterPath;
        LogPhaseDebug($"[GcsX-Debug] SaveAppConfig: LastSelectedParameterPath={LastSelectedParameterPath}");
        // This must stay last, after every key, token and password above has been copied in, so
        // that all of them go through ProtectSecrets before the config is written.
        config.ProtectSecrets();
    }

    private void InitStatusItems(List<string>? order, List<string>? hidden)
    {
        var allItems = new List<StatusItemViewModel>
        {
            new ModeStatusItemViewModel(this), new RollStatusItemViewModel(this), new PitchStatusItemViewModel(this), new YawStatusItemViewModel(this),
            new Volt1StatusItemViewModel(this), new Volt2StatusItemViewModel(this), new AltitudeStatusItemViewModel(this), new Gps1StatusItemViewModel(this),
            new Gps2StatusItemViewModel(this), new SeparatorStatusItemViewModel(this), new RcStatusItemViewModel(this), new OutStatusItemViewModel(this)
        };

        StatusItems.Clear();
        // Saved ids are placed first, in their saved order. Ids that no longer match an item are
        // skipped. A repeated id adds nothing the second time, because each match is removed from
        // allItems.
        if (order != null && order.Count > 0)
        {
            foreach (var id in order)
            {
                var item = allItems.FirstOrDefault(x => x.Id == id);
                if (item != null)
                {
                    StatusItems.Add(item);
                    allItems.Remove(item);
                }
            }
        }
        // Items missing from the saved order are appended in the default order. A status item
        // added later therefore shows up at the end of the strip.
        foreach (var item in allItems) StatusItems.Add(item);

        // A null hidden list leaves every item at its default visibility. An empty list makes
        // every item visible.
        if (hidden != null)
        {
            foreach (var item in StatusItems) item.IsVisible = !hidden.Contains(item.Id);
        }

        // React to an item's visibility toggle -- saving persists HiddenStatusItems --
        // so a hide made in a settings panel survives the next launch.
        foreach (var item in StatusItems)
        {
            item.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(StatusItemViewModel.IsVisible)) SaveAppConfig(); };
        }
        // This is attached after the Clear and Add calls, so rebuilding the strip does not save.
        // Later reorders and removals do.
        StatusItems.CollectionChanged += (s, e) => SaveAppConfig();

        // Every item type was added above, so each lookup finds its item here. FirstOrDefault only
        // returns null if an item is removed afterwards.
        ModeStatus = StatusItems.OfType<ModeStatusItemViewModel>().FirstOrDefault();
        RollStatus = StatusItems.OfType<RollStatusItemViewModel>().FirstOrDefault();
        PitchStatus = StatusItems.OfType<PitchStatusItemViewModel>().FirstOrDefault();
        YawStatus = StatusItems.OfType<YawStatusItemViewModel>().FirstOrDefault();
        Volt1Status = StatusItems.OfType<Volt1StatusItemViewModel>().FirstOrDefault();
        Volt2Status = StatusItems.OfType<Volt2StatusItemViewModel>().FirstOrDefault();
        AltitudeStatus = StatusItems.OfType<AltitudeStatusItemViewModel>().FirstOrDefault();
        Gps1Status = StatusItems.OfType<Gps1StatusItemViewModel>().FirstOrDefault();
        Gps2Status = StatusItems.OfType<Gps2StatusItemViewModel>().FirstOrDefault();
        RcStatus = StatusItems.OfType<RcStatusItemViewModel>().FirstOrDefault();
        OutStatus = StatusItems.OfType<OutStatusItemViewModel>().FirstOrDefault();
    }

    public JoystickControllerViewModel Joystick { get; }

    // True once a vehicle link or a flight-log replay is up. The map card / flight
    // display bind to it instead of IsConnected directly, so opening a .tlog paints
    // the drone, HUD and flight bar exactly like a live flight.
    public bool HasLiveVehicleState => IsConnected || Replay.IsActive;

    public bool IsNetworkConnection => IsTcpConnection || IsUdpConnection;

    /// <summary>
    /// "Last Used Port" requested in settings (null = stay on "Select Port").
    /// Preferred by every port enumeration when that port is present.
    /// </summary>
    internal string? LastUsedPort { get; set; }

    // Theme-aware placeholder for the serial-port combo -- dark / light
    // so it matches the adjacent fields in each theme.
    public string NeutralPortBg => IsLightTheme ? "#E4E4E9" : "#25252B";

    private async void TriggerPortComboBoxFlash()
    {
        // A second trigger during a flash is dropped rather than overlapping the first. One flash
        // is 3 on/off cycles of 500 ms, about 3 s in total.
        if (_isFlashing) return;
        _isFlashing = true;

        try
        {
            for (int i = 0; i < 3; i++)
            {
                PortComboBoxBackground = "#00FFC2";
                await Task.Delay(500);
                PortComboBoxBackground = NeutralPortBg;
                await Task.Delay(500);
            }
        }
        catch
        {
            // Ignore flash failures; the port selection still updates normally.
        }
        finally
        {
            // The neutral colour is restored even if a delay throws. The colour is read again
            // here, so a theme switch during the flash is respected.
            PortComboBoxBackground = NeutralPortBg;
            _isFlashing = false;
        }
    }

    // Newest-first connection history from app-config.json (RecentTcpConnections /
    // RecentUdpConnections). Materialised into RecentNetworkConnections whenever a
    // network protocol is selected.
    private List<string> _recentTcpConnections = new();
    private List<string> _recentUdpConnections = new();

    // True once RecentNetworkConnections has been filled from the stored history;
    // from then on a config load or a promoted endpoint refreshes the list.
    private bool _recentConnectionsMaterialized;

    private void RefreshRecentConnections()
    {
        // Under Serial there is no recent list to show. The flag stays false, so a later config
        // load does not fill the list either.
        if (!IsNetworkConnection) return;
        _recentConnectionsMaterialized = true;
        var raw = IsTcpConnection ? _recentTcpConnections : _recentUdpConnections;
        RecentNetworkConnections.Clear();
        foreach (var endpoint in RecentConnectionList.Parse(raw))
            RecentNetworkConnections.Add(endpoint);
        // The list was rebuilt, so a previous selection may point at an entry that no longer
        // exists.
        SelectedRecentConnection = null;
    }

    // Called on a successful TCP/UDP connect: promote the endpoint to the top of the
    // protocol's recent list and persist so the newest entry survives an app restart.
    private void RecordSuccessfulNetworkConnection()
    {
        // Promote returns a new list, which replaces the stored one. Serial connects record
        // nothing and return before the save.
        if (IsTcpConnection)
            _recentTcpConnections = RecentConnectionList.Promote(_recentTcpConnections, TcpHost, TcpPort);
        else if (IsUdpConnection)
            _recentUdpConnections = RecentConnectionList.Promote(_recentUdpConnections, UdpHost, UdpPort);
        else
            return;

        // The dropdown is only rebuilt once it has been shown. Before that, the stored list alone
        // is updated.
        if (_recentConnectionsMaterialized)
            RefreshRecentConnections();
        SaveAppConfig();
    }

    /// <summary>
    /// Called when app-config.json finishes loading. Replaces the stored history
    /// and, if the dropdown list has already been filled, refreshes it.
    /// </summary>
    internal void SetRecentConnections(List<string>? tcp, List<string>? udp)
    {
        // Null or malformed stored lists are normalised here, so the rest of the code can assume a
        // usable list.
        _recentTcpConnections = RecentConnectionList.Normalize(tcp);
        _recentUdpConnections = RecentConnectionList.Normalize(udp);
        if (_recentConnectionsMaterialized)
            RefreshRecentConnections();
    }

    // The complete recent-connection lists for the config snapshot/save path --
    // MergeIntoAppConfig must not truncate stored history.
    internal List<string> RecentTcpConnectionsForSave => _recentTcpConnections;
    internal List<string> RecentUdpConnectionsForSave => _recentUdpConnections;

    /// <summary>
    /// Connect is available unless already connected, the SITL simulator is
    /// running, or a Serial connection has no COM port selected.
    /// </summary>
    public bool CanConnect => !IsConnected
                              && Setup?.SitlCard?.IsRunning != true
                              && (!IsSerialConnection
                                  || (!string.IsNullOrEmpty(SelectedPort) && SelectedPort != "Select Port"));

    /// <summary>Re-evaluate CanConnect for the Connect command's can-execute.</summary>
    public void NotifyCanConnectChanged()
    {
        OnPropertyChanged(nameof(CanConnect));
        ConnectCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Ports are polled only while disconnected on Serial. A connected or network link has no use
    /// for port changes.
    /// </summary>
    private bool IsPortPollingNeeded => !IsConnected && IsSerialConnection;

    private void OnPortPollingConditionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the two inputs of IsPortPollingNeeded can change the timer state, so other property
        // changes are ignored.
        if (e.PropertyName is nameof(IsConnected) or nameof(IsSerialConnection))
            UpdatePortRefreshTimerState();
    }

    private void UpdatePortRefreshTimerState()
    {
        if (IsPortPollingNeeded)
        {
            if (!_portRefreshTimer.IsEnabled)
                _portRefreshTimer.Start();
        }
        else if (_portRefreshTimer.IsEnabled)
        {
            _portRefreshTimer.Stop();
        }
    }

    private void OnPortRefreshTimerTick(object? sender, EventArgs e)
    {
        // This is re-checked on each tick because a connect can finish between the timer stopping
        // and a queued tick running.
        if (IsConnected) return;

        var currentPorts = _mavLinkService.GetAvailablePorts().OrderBy(p => p).ToArray();
        var selectedBeforeRefresh = SelectedPort;
        var currentPortEntries = Ports.Where(p => p.PortName != "Select Port").Select(p => p.PortName).ToArray();
        // Both arrays are in sorted order. The entries were added from an OrderBy list, so an
        // ordinal SequenceEqual detects any change in the port set.
        bool portListChanged = currentPorts.Length != currentPortEntries.Length
                               || !currentPorts.SequenceEqual(currentPortEntries, StringComparer.Ordinal);

        // Descriptions come from the cached provider; only the portName list above
        // forced enumeration. Re-populate when a port's BT/description state
        // changed while the port set stayed the same.
        bool metadataChanged = !portListChanged && HavePortDescriptionsChanged();

        if (portListChanged || metadataChanged)
        {
            _lastPorts = currentPorts;
            PopulatePorts(currentPorts, selectedBeforeRefresh);
            // The flash fires only when ports appear or vanish, not when only a description
            // changed.
            if (portListChanged) TriggerPortComboBoxFlash();
        }
    }

    private bool HavePortDescriptionsChanged()
    {
        IReadOnlyDictionary<string, PortDescriptor> descriptions;
        // If the provider fails, descriptions are treated as unchanged, so a provider error never
        // rebuilds the list on every tick.
        try { descriptions = App.PortInfoProvider.GetPortInfo(fresh: false); }
        catch { return false; }

        foreach (var entry in Ports)
        {
            if (entry.PortName == "Select Port") continue;
            descriptions.TryGetValue(entry.PortName, out var meta);
            // A port missing from the provider and a null description both compare as "", so
            // neither one counts as a change.
            if (!string.Equals(meta?.Description ?? "", entry.Description ?? "", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private void PopulatePorts(string[] portNames, string previousSelection)
    {
        // Cached snapshot only (fresh: false).
        IReadOnlyDictionary<string, PortDescriptor> descriptions;
        try { descriptions = App.PortInfoProvider.GetPortInfo(fresh: false); }
        catch { descriptions = new Dictionary<string, PortDescriptor>(); }

        Ports.Clear();
        // The placeholder entry is always first and always present, so the fallback lookup below
        // cannot fail.
        Ports.Add(new PortInfo("Select Port", "선택 안함", false));
        foreach (var portName in portNames)
        {
            descriptions.TryGetValue(portName, out var meta);
            Ports.Add(new PortInfo(portName, meta?.Description, meta?.IsBluetooth ?? false));
        }

        // Last Used Port (persisted in app-config) wins inside PopulatePorts so the
        // first enumeration on startup applies it even before NotifyCanConnectChanged
        // re-evaluates the Connect button.
        string? desired = previousSelection;
        // LastUsedPort is applied only when that port is currently listed. Otherwise the previous
        // selection is kept if it still exists.
        if (LastUsedPort != null && Ports.Any(p => p.PortName == LastUsedPort))
            desired = LastUsedPort;

        // The placeholder is excluded here. When nothing real matches, the fallback sets
        // SelectedPort explicitly, so a vanished port does not stay selected.
        var matched = Ports.FirstOrDefault(p => p.PortName == desired && p.PortName != "Select Port");
        if (matched != null)
        {
            SelectedPortInfo = matched;
        }
        else
        {
            SelectedPortInfo = Ports.First(p => p.PortName == "Select Port");
            SelectedPort = "Select Port";
        }
    }

    [RelayCommand]
    private void RefreshPorts()
    {
        var currentPorts = _mavLinkService.GetAvailablePorts().OrderBy(p => p).ToArray();
        var currentPortEntries = Ports.Where(p => p.PortName != "Select Port").Select(p => p.PortName).ToArray();
        bool portListChanged = currentPorts.Length != currentPortEntries.Length
                               || !currentPorts.SequenceEqual(currentPortEntries, StringComparer.Ordinal);
        // Unlike the timer, a manual refresh always repopulates, which also refreshes
        // descriptions. Only a change in the port set flashes.
        _lastPorts = currentPorts;
        PopulatePorts(currentPorts, SelectedPort);

        if (portListChanged)
            TriggerPortComboBoxFlash();
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync()
    {
        try
        {
            if (SelectedConnectionType == "Serial (COM)")
            {
                // This repeats the CanConnect check because the command can still run if
                // SelectedPort changes before it executes.
                if (string.IsNullOrEmpty(SelectedPort) || SelectedPort == "Select Port")
                {
                    StatusText = "Error: No COM Port selected";
                    return;
                }
                StatusText = "Connecting to " + SelectedPort + "...";
                // The connect runs off the UI thread so a slow port open does not freeze the
                // window. Its exceptions surface in the catch below.
                await Task.Run(() => _mavLinkService.ConnectSerial(SelectedPort, SelectedBaudRate));
            }
            else if (SelectedConnectionType == "TCP Network")
            {
                if (string.IsNullOrWhiteSpace(TcpHost)) { StatusText = "Error: TCP Host is empty"; return; }
                // The valid port range is 1 to 65535. For example, 0 or 70000 is rejected before
                // any socket is opened.
                if (TcpPort <= 0 || TcpPort > 65535) { StatusText = "Error: TCP Port must be between 1 and 65535"; return; }
                StatusText = $"Connecting to {TcpHost}:{TcpPort}...";
                await Task.Run(() => _mavLinkService.ConnectTcp(TcpHost, TcpPort));
            }
            else if (SelectedConnectionType == "UDP Network")
            {
                if (string.IsNullOrWhiteSpace(UdpHost)) { StatusText = "Error: UDP Host is empty"; return; }
                if (UdpPort <= 0 || UdpPort > 65535) { StatusText = "Error: UDP Port must be between 1 and 65535"; return; }
                StatusText = $"Connecting to {UdpHost}:{UdpPort}...";
                await Task.Run(() => _mavLinkService.ConnectUdp(UdpHost, UdpPort));
            }
        }
        catch (Exception ex)
        {
            // Any exception from the connect attempt is shown as status text and not rethrown, so
            // the async command never faults.
            StatusText = "Connection failed: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private async Task DisconnectAsync()
    {
        // Stop a running motor test and joystick adapter before the link goes away.
        await Setup.MotorTestCard.StopBeforeDisconnectAsync();
        await Joystick.StopBeforeDisconnectAsync();

        // The scroll position is read before the link and board id are cleared, because the save
        // is keyed to the current board. It defaults to 0 when no view supplies it.
        var parameterScrollPercent = QueryScrollPercent?.Invoke() ?? 0D;
        SaveCurrentBoardSettings(parameterScrollPercent);

        // Stop a pending reboot-reconnect loop so it does not silently re-open a link
        // the operator just closed on purpose.
        CancelRebootReconnect();

        // Cancel an in-flight parameter fetch before tearing down the link.
        try
        {
            // Cancel must come before Dispose. The field is nulled so a later disconnect does not
            // reuse the disposed source.
            _parameterFetchCts?.Cancel();
            _parameterFetchCts?.Dispose();
            _parameterFetchCts = null;
        }
        catch { /* disposed */ }

        // Tears the link down off the UI thread so the Disconnect click does not
        // freeze the app on a slow/dead link.
        await Task.Run(() => _mavLinkService.Disconnect(false, false));
        // Per-board state is cleared only after the link is down, so the next board does not
        // inherit this one's view state.
        _currentBoardId = null;
        _loadedExpandedPaths = null;
        _targetScrollPercent = null;
        _targetSelectedParamName = null;
        HasFileValues = false;
        // Drop per-board readiness flags.
        IsFlightModesReady = false;
        IsFailsafeReady = false;
        IsParametersReady = false;

        // Now that the link is actually down, re-evaluate Connect so an immediate
        // Connect click is not rejected.
        NotifyCanConnectChanged();
    }

    public Func<byte[]>? CaptureMainWindowPng { get; set; }

    /// <summary>Called after the main window has presented its first frame. Starts the
    /// external-control named-pipe server only then, from the UI thread.</summary>
    public void StartControlPipeAfterFirstFrame()
    {
        _controlPipeMayStart = true;
        ApplyControlPipeState();
    }

    private void ApplyControlPipeState()
    {
        if (!OperatingSystem.IsWindows())
            return;
        ApplyControlPipeStateWindows();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void ApplyControlPipeStateWindows()
    {
        // Never create ControlPipeServer before the first frame has been presented.
        bool shouldRun = EnableControlPipe && _controlPipeMayStart;
        if (shouldRun && _controlPipe == null)
        {
            try
            {
                var server = new ControlPipeServer(new ControlHost(this), msg => LogPhaseDebug("[Control] " + msg));
                // The server is stored only after Start succeeds, so a failed start leaves
                // _controlPipe null and a later call can try again.
                server.Start();       // UI thread (first frame) -> background loops
                _controlPipe = server;
                IsControlPipeRunning = true;
            }
            catch (Exception ex)
            {
                LogPhaseDebug($"[Control] could not start: {ex.Message}");
                StatusText = $"외부 제어를 시작하지 못했습니다: {ex.Message}";
                IsControlPipeRunning = false;
            }
        }
        else if (!shouldRun && _controlPipe is ControlPipeServer s)
        {
            s.Stop(); _controlPipe = null;
            IsControlPipeRunning = false;
        }
    }

    // Lets app exit release the pipe handle.
    private void StopControlPipe()
    {
        if (!OperatingSystem.IsWindows())
            return;
        if (_controlPipe is ControlPipeServer s)
        {
            s.Stop();
            _controlPipe = null;
        }
    }

    /// <summary>Reads the latest MAVLink telemetry snapshot. Used by ControlHost.</summary>
    internal TelemetryData SnapshotTelemetry()
    {
        // The lock pairs with the writers of _latestTelemetry, so callers on the pipe threads see
        // a complete assignment.
        lock (_telemetryLock) return _latestTelemetry;
    }

    // Service accessors for the dialog and sub-ViewModels.
    public MavLinkService MavLinkService => _mavLinkService;
    public ParameterMetadataService MetadataService => _metadataService;

    // Parameter store accessors. Lets the Setup / Plan sub-VMs read
    // `Vm.Parameters.TryGetValue(...)` without knowing the concrete
    // container type.
    public IReadOnlyDictionary<string, float> Parameters => _parameters;
    public ConcurrentDictionary<string, float> ParametersInternal => _parameters;

    /// <summary>
    /// DataFlash log tab sub-VM. Read-only after construction.
    /// </summary>
    public DataFlashLogViewModel DataFlashLog { get; }

    /// <summary>
    /// Plan (mission) tab sub-VM.
    /// </summary>
    public PlanViewModel Plan { get; }

    /// <summary>
    /// Setup tab sub-VM (built in the constructor).
    /// </summary>
    public SetupViewModel Setup { get; }

    /// <summary>
    /// RTSP camera sub-VM (persisted URL list, play controls, settings).
    /// Built in the constructor.
    /// </summary>
    public RtspCameraViewModel RtspCamera { get; }

    /// <summary>
    /// The parameter write currently awaiting its echo; setting it registers the
    /// completion handle under the parameter name.
    /// </summary>
    public (string name, float value, TaskCompletionSource<bool> tcs)? PendingWrite
    {
        get => _pendingWrite;
        set
        {
            _pendingWrite = value;
            // Handles are keyed by parameter name. A second write to the same name replaces the
            // earlier handle, and that earlier handle is then never completed from here.
            if (value is { } p) _pendingWrites[p.name] = p.tcs;
        }
    }

    /// <summary>Completes the pending-write handles when the FC parameter echo
    /// arrives.</summary>
    internal void CompletePendingWrite(string name, float echoedValue)
    {
        // TryRemove completes each handle at most once. A later echo for the same name finds
        // nothing and does nothing.
        if (_pendingWrites.TryRemove(name, out var tcs)) tcs.TrySetResult(true);
        if (_pendingWriteEchoes.TryRemove(name, out var echo)) echo.TrySetResult(echoedValue);
    }

    // Raised by MavLinkService when the vehicle reboots: reset the detection state,
    // notify Setup, and re-download the parameters while still connected.
    private void OnVehicleRebootDetected()
    {
        // The event comes from the service, not the UI thread, so all bound state is changed
        // inside the posted callback.
        Dispatcher.UIThread.Post(() =>
        {
            StatusText = "기체가 재부팅되었습니다 — 파라미터를 다시 읽습니다.";
            LogCustomMavLinkMessage("[REBOOT] 기체 재부팅 감지. 파라미터를 재다운로드합니다.", SeverityLevel.Error);
            // This flag is reset so that parameter detection for the rebooted board runs again.
            _paramsRequestedOnDetection = false;
            Setup.NotifyConnectionChanged();
            if (IsConnected)
                FetchParameters();
        });
    }

    /// <summary>
    /// Spoken warning after unexpected link loss, repeated every 10 s up to
    /// LinkLostMaxRepeats times while the link stays down.
    /// </summary>
    private void StartLinkLostReminder()
    {
        // No warning is given for a deliberate disconnect, a reboot reconnect, or firmware
        // flashing, since the link is expected to drop in all three.
        if (_userDisconnectRequested || IsReconnectingAfterReboot || Firmware.IsFlashing)
            return;

        _linkLostTimer ??= new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10),
        };
        // Removing the handler before adding it keeps a single subscription when the timer is
        // reused across several link losses.
        _linkLostTimer.Tick -= OnLinkLostTick;
        _linkLostTimer.Tick += OnLinkLostTick;
        // Each new loss restarts the count. The first warning is spoken one interval, 10 s, after
        // the loss.
        _linkLostRepeats = 0;
        _linkLostTimer.Start();
    }

    private void StopLinkLostReminder()
    {
        _linkLostTimer?.Stop();
    }

    private void OnLinkLostTick(object? sender, EventArgs e)
    {
        // The reminder stops as soon as the link returns or a reconnect or deliberate disconnect
        // takes over.
        if (IsConnected || IsReconnectingAfterReboot || _userDisconnectRequested)
        {
            StopLinkLostReminder();
            return;
        }

        // The count is incremented before the check, so the warning is spoken exactly
        // LinkLostMaxRepeats times. For example, with 3 it is spoken at 10, 20 and 30 s and stops
        // at the 40 s tick.
        if (++_linkLostRepeats > LinkLostMaxRepeats)
        {
            StopLinkLostReminder();
            return;
        }

        TtsService.Instance.SpeakAsync("기체 연결 끊김", false);
    }

    /// <summary>
    /// Issue a direct PARAM_SET for a parameter that has no UI card to route
    /// through. Requires a live connection; the new value is applied locally
    /// right away.
    /// </summary>
    public void SetParameterDirect(string name, float value)
    {
        if (!IsConnected)
        {
            StatusText = $"연결되지 않아 {name}을(를) 변경할 수 없습니다.";
            return;
        }
        _mavLinkService.SetParameter(name, value);
        // The local value is updated without waiting for an echo, so the UI shows the new value
        // right away.
        ApplyOptimisticParameterWrite(name, value);
    }
    public FirmwareViewModel Firmware { get; }

    // ---- Language toggle ----

    public bool IsEnglishLanguage => !IsKoreanLanguage;

    // ---- Status strip items (children + flat accessors) ----

    public ModeStatusItemViewModel ModeStatus { get; private set; } = null!;
    public RollStatusItemViewModel RollStatus { get; private set; } = null!;
    public PitchStatusItemViewModel PitchStatus { get; private set; } = null!;
    public YawStatusItemViewModel YawStatus { get; private set; } = null!;
    public Volt1StatusItemViewModel Volt1Status { get; private set; } = null!;
    public Volt2StatusItemViewModel Volt2Status { get; private set; } = null!;
    public AltitudeStatusItemViewModel AltitudeStatus { get; private set; } = null!;
    public Gps1StatusItemViewModel Gps1Status { get; private set; } = null!;
    public Gps2StatusItemViewModel Gps2Status { get; private set; } = null!;
    public RcStatusItemViewModel RcStatus { get; private set; } = null!;
    public OutStatusItemViewModel OutStatus { get; private set; } = null!;

    /// <summary>AI Agent card sub-VM.</summary>
    public AiAgentViewModel AiAgent { get; }

    /// <summary>"지도 검색" card sub-VM.</summary>
    public MapSearchCardViewModel MapSearch { get; }

    /// <summary>Flight-log replay -- drives the same bindings as a live link.</summary>
    public LogReplayViewModel Replay { get; }
}
