/*
 * Backs an NTRIP correction-stream card. Its settings properties read and write straight through
 * to the shared MainViewModel, so the values live there rather than in the card. One NtripClient,
 * built in the constructor on the main view model's MavLinkService, does the network work. The
 * card subscribes to the client's six events and posts each one to the Avalonia UI thread before
 * touching bound properties. Editing host, username or password schedules a debounced mountpoint
 * fetch, and connecting hands the client an AppConfig snapshot of the settings. While connected,
 * RefreshStatus merges link statistics and recent errors into a multi-line status message. Dispose
 * unhooks the events and disposes the client.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GcsX.Services;
using GcsX.Models;

namespace GcsX.ViewModels
{
    public partial class NtripRtkCardViewModel : CardViewModelBase, IDisposable
    {
        /// <summary>
        /// Owned by this card: it is created in the constructor and disposed in Dispose, so each
        /// card instance has its own client.
        /// </summary>
        private readonly NtripClient _client;

        [ObservableProperty]
        private bool _isConnected;

        [ObservableProperty]
        private double _bps;

        [ObservableProperty]
        private long _totalBytes;

        /// <summary>
        /// Flipped by TogglePasswordVisibility. The two attributes raise change notifications for
        /// the derived PasswordChar and PasswordToggleText, so bound views update with it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PasswordChar))]
        [NotifyPropertyChangedFor(nameof(PasswordToggleText))]
        private bool _isPasswordVisible;

        /// <summary>
        /// Using '\0' as the mask character shows the password unmasked, while '*' masks it.
        /// </summary>
        public char PasswordChar => IsPasswordVisible ? '\0' : '*';
        public string PasswordToggleText => IsPasswordVisible ? "Hide" : "Show";
        
        /// <summary>
        /// Like the other settings properties below, this has no backing field of its own. It
        /// stores into MainViewModel and raises a change only when the value actually differs.
        /// </summary>
        public string NtripHost
        {
            get => MainViewModel.NtripHost;
            set 
            {
                if (MainViewModel.NtripHost != value)
                {
                    MainViewModel.NtripHost = value;
                    OnPropertyChanged();
                    // Host, username and password are the only three fields that restart the
                    // debounced mountpoint fetch; port and TLS changes do not.
                    AutoUpdateMountpoints();
                }
            }
        }

        public int NtripPort
        {
            get => MainViewModel.NtripPort;
            set { if (MainViewModel.NtripPort != value) { MainViewModel.NtripPort = value; OnPropertyChanged(); } }
        }

        public string NtripUsername
        {
            get => MainViewModel.NtripUsername;
            set 
            { 
                if (MainViewModel.NtripUsername != value) 
                { 
                    MainViewModel.NtripUsername = value; 
                    OnPropertyChanged(); 
                    AutoUpdateMountpoints();
                } 
            }
        }

        public string NtripPassword
        {
            get => MainViewModel.NtripPassword;
            set 
            { 
                if (MainViewModel.NtripPassword != value) 
                { 
                    MainViewModel.NtripPassword = value; 
                    OnPropertyChanged(); 
                    AutoUpdateMountpoints();
                } 
            }
        }

        /// <summary>
        /// Token source of the pending debounced fetch, or null when none is pending; each new edit
        /// replaces it.
        /// </summary>
        private CancellationTokenSource? _mountpointDebounce;

        /// <summary>
        /// Every call cancels the previous pending fetch, so a burst of edits ends in one fetch 800
        /// ms after the last edit. For example, typing three characters 200 ms apart cancels the
        /// first two delays and fetches once, 800 ms after the third character.
        /// </summary>
        private void AutoUpdateMountpoints()
        {
            _mountpointDebounce?.Cancel();
            _mountpointDebounce?.Dispose();
            _mountpointDebounce = null;

            // Nothing is scheduled unless host, username and password are all non-blank and no
            // stream is connected, so blanking any of them only cancels the pending fetch.
            if (!string.IsNullOrWhiteSpace(NtripHost) && !string.IsNullOrWhiteSpace(NtripUsername) && !string.IsNullOrWhiteSpace(NtripPassword) && !IsConnected)
            {
                var cts = new CancellationTokenSource();
                _mountpointDebounce = cts;
                var token = cts.Token;
                _ = Task.Run(async () =>
                {
                    // A cancel that arrives during the delay ends the task quietly through the
                    // caught OperationCanceledException.
                    try { await Task.Delay(800, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    // Checked again after the delay because a connection may have been made while
                    // the task was waiting.
                    if (token.IsCancellationRequested || IsConnected) return;
                    // The property values are read when the delay ends, not when the fetch was
                    // scheduled, so the latest edits are used. The results come back through
                    // MountpointsReceived.
                    await _client.FetchMountpointsAsync(NtripHost, NtripPort, NtripUsername, NtripPassword, NtripUseTls).ConfigureAwait(false);
                });
            }
        }

        public string NtripMountpoint
        {
            get => MainViewModel.NtripMountpoint;
            set { if (MainViewModel.NtripMountpoint != value) { MainViewModel.NtripMountpoint = value; OnPropertyChanged(); } }
        }

        public bool NtripUseTls
        {
            get => MainViewModel.NtripUseTls;
            set { if (MainViewModel.NtripUseTls != value) { MainViewModel.NtripUseTls = value; OnPropertyChanged(); } }
        }
        
        public string NtripRtcmFilter
        {
            get => MainViewModel.NtripRtcmFilter;
            // The filter is also pushed to the live client immediately, so it applies without
            // reconnecting.
            set { if (MainViewModel.NtripRtcmFilter != value) { MainViewModel.NtripRtcmFilter = value; _client.RtcmFilter = value; OnPropertyChanged(); } }
        }

        public bool NtripForwardEnabled
        {
            get => MainViewModel.NtripForwardEnabled;
            set { if (MainViewModel.NtripForwardEnabled != value) { MainViewModel.NtripForwardEnabled = value; OnPropertyChanged(); } }
        }

        public string NtripForwardHost
        {
            get => MainViewModel.NtripForwardHost;
            set { if (MainViewModel.NtripForwardHost != value) { MainViewModel.NtripForwardHost = value; OnPropertyChanged(); } }
        }

        public int NtripForwardPort
        {
            get => MainViewModel.NtripForwardPort;
            set { if (MainViewModel.NtripForwardPort != value) { MainViewModel.NtripForwardPort = value; OnPropertyChanged(); } }
        }

        public bool NtripUdpInputEnabled
        {
            get => MainViewModel.NtripUdpInputEnabled;
            set 
            { 
                if (MainViewModel.NtripUdpInputEnabled != value) 
                { 
                    MainViewModel.NtripUdpInputEnabled = value; 
                    OnPropertyChanged(); 
                    
                    // Turning the option on starts the listener on the current port, and turning
                    // it off stops it.
                    if (value) _client.StartUdpInputListener(NtripUdpInputPort);
                    else _client.StopUdpInputListener();
                } 
            }
        }

        public int NtripUdpInputPort
        {
            get => MainViewModel.NtripUdpInputPort;
            set 
            { 
                if (MainViewModel.NtripUdpInputPort != value) 
                { 
                    MainViewModel.NtripUdpInputPort = value; 
                    OnPropertyChanged(); 
                    
                    // A port change while the option is enabled calls StartUdpInputListener again
                    // with the new port. While it is disabled, only the setting is stored.
                    if (NtripUdpInputEnabled) _client.StartUdpInputListener(value);
                } 
            }
        }

        [ObservableProperty]
        private string _statusMessage = "Disconnected";

        /// <summary>
        /// Preset host names offered for the host box; this class never changes the list.
        /// </summary>
        public ObservableCollection<string> CommonHosts { get; } = new ObservableCollection<string>
        {
            "gnssdata.or.kr",
            "RTS1.ngii.go.kr",
            "RTS2.ngii.go.kr",
            "RTS3.ngii.go.kr"
        };

        /// <summary>
        /// Mirror of MainViewModel.NtripAvailableMountpoints. It is seeded from that list in the
        /// constructor and replaced wholesale in OnMountpointsReceived.
        /// </summary>
        public ObservableCollection<string> AvailableMountpoints { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Latest link snapshot from the client. It is reset to default on each new connection and
        /// read by RefreshStatus.
        /// </summary>
        private NtripLinkStatus _link;
        private string _lastError = "";
        /// <summary>
        /// TLS setting captured at connect time, so the status text reflects the session's mode
        /// even if the setting is changed later.
        /// </summary>
        private bool _connectedWithTls;
        /// <summary>
        /// Environment.TickCount64 value, in milliseconds, from when _lastError was set. It is used
        /// to drop the error from the status after 15 seconds.
        /// </summary>
        private long _lastErrorAt;

        [ObservableProperty]
        private string _linkStatsText = "";

        public NtripRtkCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            _client = new NtripClient(mainViewModel.MavLinkService);
            _client.ConnectionStateChanged += OnConnectionStateChanged;
            _client.BpsReceived += OnBpsReceived;
            _client.TotalBytesChanged += OnClientTotalBytesChanged;
            _client.ErrorOccurred += OnErrorOccurred;
            _client.MountpointsReceived += OnMountpointsReceived;
            _client.LinkStatusChanged += OnLinkStatusChanged;

            // A null stored filter is passed to the client as an empty string.
            _client.RtcmFilter = mainViewModel.NtripRtcmFilter ?? "";
            
            if (mainViewModel.NtripAvailableMountpoints != null)
            {
                foreach (var mp in mainViewModel.NtripAvailableMountpoints)
                {
                    AvailableMountpoints.Add(mp);
                }
            }

            // The property setter only acts on changes, so a listener that is already enabled in
            // the stored settings has to be started here.
            if (NtripUdpInputEnabled)
            {
                _client.StartUdpInputListener(NtripUdpInputPort);
            }
        }

        [RelayCommand]
        private async Task ConnectAsync()
        {
            // Captured first so that OnConnectionStateChanged and RefreshStatus label the session
            // by the TLS mode it started with.
            _connectedWithTls = NtripUseTls;
            StatusMessage = _connectedWithTls ? "Connecting (TLS)..." : "Connecting...";
            // Snapshot of the current settings; edits made after this point do not affect the
            // session started here.
            var config = new AppConfig
            {
                NtripHost = this.NtripHost,
                NtripPort = this.NtripPort,
                NtripUsername = this.NtripUsername,
                NtripPassword = this.NtripPassword,
                NtripMountpoint = this.NtripMountpoint,
                NtripUseTls = this.NtripUseTls,
                NtripRtcmFilter = this.NtripRtcmFilter,
                NtripForwardEnabled = this.NtripForwardEnabled,
                NtripForwardHost = this.NtripForwardHost,
                NtripForwardPort = this.NtripForwardPort,
                NtripUdpInputEnabled = this.NtripUdpInputEnabled,
                NtripUdpInputPort = this.NtripUdpInputPort
            };

            // Because of ConfigureAwait(false), nothing after this await is guaranteed to run on
            // the UI thread. Status changes arrive through the client's events, which are posted
            // to the UI thread.
            await _client.StartAsync(config).ConfigureAwait(false);
        }

        [RelayCommand]
        private void Disconnect()
        {
            // The status is set right away here. If the client also raises ConnectionStateChanged
            // with false, its handler writes the same text.
            _client.Stop();
            StatusMessage = "Disconnected";
        }
        
        [RelayCommand]
        private async Task FetchMountpointsAsync()
        {
            // Unlike the debounced path, this fetches immediately and does not check whether a
            // stream is connected.
            StatusMessage = "Fetching mountpoints...";
            await _client.FetchMountpointsAsync(NtripHost, NtripPort, NtripUsername, NtripPassword, NtripUseTls).ConfigureAwait(false);
        }

        [RelayCommand]
        private void TogglePasswordVisibility()
        {
            IsPasswordVisible = !IsPasswordVisible;
        }

        /// <summary>
        /// Every client event handler posts its work to Dispatcher.UIThread, so bound properties
        /// and the status fields change only on the UI thread.
        /// </summary>
        private void OnConnectionStateChanged(bool connected)
        {
            Dispatcher.UIThread.Post(() =>
            {
                IsConnected = connected;
                if (connected)
                {
                    // Fresh link: drop the previous session's counters/errors.
                    _link = default;
                    _lastError = "";
                    LinkStatsText = "";
                }
                StatusMessage = connected
                    ? (_connectedWithTls ? "Connected (TLS encrypted)" : "Connected (plaintext)")
                    : "Disconnected";
            });
        }

        private void OnBpsReceived(double bpsValue)
        {
            Dispatcher.UIThread.Post(() => { Bps = bpsValue; });
        }

        private void OnClientTotalBytesChanged(long bytes)
        {
            Dispatcher.UIThread.Post(() => { TotalBytes = bytes; });
        }

        private void OnErrorOccurred(string error)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The prefix and timestamp let RefreshStatus show the error for 15 seconds beneath
                // the connected status. When not connected, the error replaces the status
                // outright.
                _lastError = "Error: " + error;
                _lastErrorAt = Environment.TickCount64;
                if (IsConnected) RefreshStatus();
                else StatusMessage = _lastError;
            });
        }

        private void OnLinkStatusChanged(NtripLinkStatus s)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _link = s;
                // Injected and dropped byte and frame counts are formatted with N0 thousands
                // separators. The filtered-frame count is appended only when it is above zero.
                string stats = $"기체 주입 {s.InjectedBytes:N0} B ({s.InjectedFrames:N0}) | 폐기 {s.DroppedBytes:N0} B ({s.DroppedFrames:N0})";
                if (s.FilteredFrames > 0) stats += $" | 필터 제외 {s.FilteredFrames:N0}";
                LinkStatsText = stats;
                if (IsConnected) RefreshStatus();
            });
        }

        /// <summary>
        /// Builds the connected status from the latest link snapshot, one item per line, with
        /// warnings first and the connection baseline after them.
        /// </summary>
        private void RefreshStatus()
        {
            var s = _link;
            var parts = new System.Collections.Generic.List<string>();
            // At most one of the two data-age lines is shown, and the StalledSeconds check is
            // tried first.
            if (s.SecondsSinceData >= NtripLinkPolicy.StalledSeconds)
                parts.Add($"데이터 중단 {s.SecondsSinceData:F0}초 — 캐스터가 보정 데이터를 보내지 않습니다. '연결 해제' 후 다시 연결하세요.");
            else if (s.SecondsSinceData >= NtripLinkPolicy.NoDataSeconds)
                parts.Add($"데이터 없음 {s.SecondsSinceData:F0}초");
            if (s.InjectFailing)
                parts.Add("기체 미연결 — 보정 데이터 버려지는 중");
            // For a VRS mountpoint the waiting-for-fix hint appears at once. For other mountpoints
            // it appears only after data has been absent for NoDataSeconds.
            if (s.WaitingForFix && (s.VrsMountpoint || s.SecondsSinceData >= NtripLinkPolicy.NoDataSeconds))
                parts.Add("기체 GPS 3D fix 대기 중 — 위치(GGA)를 보내지 않았습니다. VRS 마운트포인트는 위치를 받기 전에는 보정 데이터를 보내지 않습니다.");
            string baseline = _connectedWithTls ? "Connected (TLS encrypted)" : "Connected (plaintext)";
            parts.Add(baseline);
            // For example, an error recorded at tick 100000 is shown while TickCount64 is below
            // 115000, and it is dropped at the first refresh after that.
            if (_lastError.Length > 0 && Environment.TickCount64 - _lastErrorAt < 15000)
                parts.Add(_lastError);
            StatusMessage = string.Join(Environment.NewLine, parts);
        }

        private void OnMountpointsReceived(List<string> mountpoints)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Both the card list and the shared list are replaced wholesale in the order
                // received. An empty result clears both and reports 0. The result is then saved to
                // the app config. Clearing the list blanks the editable mount point box, which writes
                // back through its binding, so the chosen mount point is kept and put back after.
                var chosen = NtripMountpoint;
                AvailableMountpoints.Clear();
                // The shared list is created here if it is missing, so it always exists after a
                // fetch.
                if (MainViewModel.NtripAvailableMountpoints == null)
                {
                    MainViewModel.NtripAvailableMountpoints = new List<string>();
                }
                MainViewModel.NtripAvailableMountpoints.Clear();
                
                foreach (var mp in mountpoints)
                {
                    AvailableMountpoints.Add(mp);
                    MainViewModel.NtripAvailableMountpoints.Add(mp);
                }
                NtripMountpoint = chosen;
                StatusMessage = $"Fetched {mountpoints.Count} mountpoints";
                MainViewModel.SaveAppConfig();
            });
        }
        
        /// <summary>
        /// Raises a change for every pass-through property, plus IsConnected and the password
        /// display properties. Bound views then re-read values that were changed in MainViewModel
        /// without going through these setters.
        /// </summary>
        public void NotifyPropertiesChanged()
        {
            OnPropertyChanged(nameof(NtripHost));
            OnPropertyChanged(nameof(NtripPort));
            OnPropertyChanged(nameof(NtripUsername));
            OnPropertyChanged(nameof(NtripPassword));
            OnPropertyChanged(nameof(NtripMountpoint));
            OnPropertyChanged(nameof(NtripUseTls));
            OnPropertyChanged(nameof(NtripRtcmFilter));
            OnPropertyChanged(nameof(NtripForwardEnabled));
            OnPropertyChanged(nameof(NtripForwardHost));
            OnPropertyChanged(nameof(NtripForwardPort));
            OnPropertyChanged(nameof(NtripUdpInputEnabled));
            OnPropertyChanged(nameof(NtripUdpInputPort));
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(PasswordChar));
            OnPropertyChanged(nameof(PasswordToggleText));
        }

        public void Dispose()
        {
            // Handlers are detached before the client is disposed, so later client events no
            // longer reach this card.
            _client.ConnectionStateChanged -= OnConnectionStateChanged;
            _client.BpsReceived -= OnBpsReceived;
            _client.TotalBytesChanged -= OnClientTotalBytesChanged;
            _client.ErrorOccurred -= OnErrorOccurred;
            _client.MountpointsReceived -= OnMountpointsReceived;
            _client.LinkStatusChanged -= OnLinkStatusChanged;
            // Cancels any pending debounced fetch so it does not start after disposal.
            _mountpointDebounce?.Cancel();
            _client.Dispose();
        }
    }
}
