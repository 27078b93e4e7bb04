using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using Microsoft.CSharp.RuntimeBinder;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    [ObservableProperty]
    private int _ntripPort;

    [ObservableProperty]
    private string _ntripUsername = "";

    [ObservableProperty]
    private string _ntripPassword = "";

    [ObservableProperty]
    private string _ntripMountpoint = "";

    [ObservableProperty]
    private bool _ntripUseTls;

    /// <summary>
    /// Comma-separated RTCM message numbers, three by default.
    /// </summary>
    [ObservableProperty]
    private string _ntripRtcmFilter = "1004,1005,1012";

    [ObservableProperty]
    private bool _ntripForwardEnabled;

    [ObservableProperty]
    private string _ntripForwardHost = "";

    [ObservableProperty]
    private int _ntripForwardPort;

    [ObservableProperty]
    private bool _ntripUdpInputEnabled;

    [ObservableProperty]
    private int _ntripUdpInputPort;

    [ObservableProperty]
    private string _ntripUdpInputAllowedSource = "";

    /// <summary>
    /// Replaced as a whole list rather than changed in place, since a plain List raises no change
    /// events.
    /// </summary>
    [ObservableProperty]
    private List<string> _ntripAvailableMountpoints = [];

    [ObservableProperty]
    private string _relayBaseUrl = "";

    [ObservableProperty]
    private string _relayDeviceCode = "";

    /// <summary>
    /// IsDarkTheme is derived from this flag and has no backing field, so it is refreshed here
    /// rather than set on its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDarkTheme))]
    private bool _isLightTheme;

    [ObservableProperty]
    private double _mavLinkFontSize = 10;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBarLabelFontSize))]
    private double _statusBarFontSize = 12;

    [ObservableProperty]
    private bool _keepHudAspectRatio = true;

    [ObservableProperty]
    private int _mouseWheelSensitivity = 300;

    [ObservableProperty]
    private string _what3WordsApiKey = "";

    [ObservableProperty]
    private string _vWorldApiKey = "";

    [ObservableProperty]
    private string _greeting = "Welcome to GcsX!";

    [ObservableProperty]
    private ObservableCollection<string> _connectionTypes = [];

    /// <summary>
    /// Changing the link type re-raises CanConnect and the connect command's can-execute state, so
    /// the connect button is re-evaluated without a separate notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private string _selectedConnectionType = "";

    [ObservableProperty]
    private bool _isSerialConnection = true;

    /// <summary>
    /// IsNetworkConnection is derived, so both TCP and UDP flags must re-raise it when either
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNetworkConnection))]
    private bool _isTcpConnection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNetworkConnection))]
    private bool _isUdpConnection;

    [ObservableProperty]
    private ObservableCollection<PortInfo> _ports = [];

    /// <summary>
    /// Null until a port is chosen; setting it re-raises CanConnect and the connect command's
    /// can-execute state, like the link type.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private string? _selectedPort;
}
