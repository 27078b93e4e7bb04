using System;
using System.Collections.ObjectModel;
using System.IO.Compression;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;

namespace GcsX.ViewModels;

/// <summary>
/// 메인 화면의 상태와 명령을 담당하는 View Model입니다.
/// </summary>
public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    /// <summary>
    /// Changing the port re-evaluates ConnectCommand, so Connect stays disabled while no port is
    /// selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private PortInfo? selectedPortInfo;

    [ObservableProperty]
    private ObservableCollection<int> baudRates = [];

    /// <summary>
    /// Defaults to the connection manager's baud rate so a serial connect works without a manual
    /// choice.
    /// </summary>
    [ObservableProperty]
    private int selectedBaudRate = ConnectionManager.DefaultBaudRate;

    [ObservableProperty]
    private string portComboBoxBackground = "White";

    [ObservableProperty]
    private string tcpHost = ConnectionManager.DefaultTcpHost;

    [ObservableProperty]
    private int tcpPort = ConnectionManager.DefaultTcpPort;

    [ObservableProperty]
    private string udpHost = ConnectionManager.DefaultUdpHost;

    [ObservableProperty]
    private int udpPort = ConnectionManager.DefaultUdpPort;

    [ObservableProperty]
    private ObservableCollection<RecentConnection> recentNetworkConnections = [];

    [ObservableProperty]
    private RecentConnection? selectedRecentConnection;

    /// <summary>
    /// Connecting or disconnecting refreshes the write, reset, connect and loading-overlay bindings
    /// and re-evaluates both Connect and Disconnect, so those buttons never go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWriteSelectedEnabled))]
    [NotifyPropertyChangedFor(nameof(IsResetDefaultsEnabled))]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyPropertyChangedFor(nameof(ShowParametersLoadingOverlay))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    private bool isConnected;

    [ObservableProperty]
    private bool enableControlPipe;

    [ObservableProperty]
    private bool isControlPipeRunning;

    [ObservableProperty]
    private string? lastDirectory;

    /// <summary>
    /// Starts from the store's default log directory instead of null, so downloads have a target
    /// before the user picks one.
    /// </summary>
    [ObservableProperty]
    private string? logDownloadDirectory = LogDownloadStateStore.CreateDefaultLogDirectory();

    [ObservableProperty]
    private bool useMavLinkFtp;

    [ObservableProperty]
    private string relayGcsToken;

    [ObservableProperty]
    private LogAnalysisViewModel? activeLogAnalysis;

    [ObservableProperty]
    private string writeAllHotkey;

    [ObservableProperty]
    private string rebootHotkey;

    [ObservableProperty]
    private string searchHotkey;

    [ObservableProperty]
    private string openFileHotkey;

    [ObservableProperty]
    private string resetDefaultsHotkey;

    [ObservableProperty]
    private string statusText;

    [ObservableProperty]
    private double loadProgress;

    /// <summary>
    /// Starts at "0%" to match loadProgress at zero until the first progress update arrives.
    /// </summary>
    [ObservableProperty]
    private string progressText = "0%";

    /// <summary>
    /// Starts at "00:00" so the elapsed field shows minutes and seconds before any load has run.
    /// </summary>
    [ObservableProperty]
    private string loadElapsedText = "00:00";

    [ObservableProperty]
    private double ftpDownloadProgress;

    [ObservableProperty]
    private string ftpProgressText = "0%";

    [ObservableProperty]
    private bool isFtpProgressVisible = true;

    /// <summary>
    /// Only the Korean flag is stored; IsEnglishLanguage and the pin tooltip derive from it, so
    /// both are re-raised whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEnglishLanguage))]
    [NotifyPropertyChangedFor(nameof(LeftPanelPinTooltip))]
    private bool isKoreanLanguage;
}
