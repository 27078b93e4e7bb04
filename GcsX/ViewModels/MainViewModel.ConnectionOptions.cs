/*
 * Declares connection, NTRIP and theme settings as observable fields; the toolkit generates
 * bindable properties from them, and some changes also notify dependent properties.
 */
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
    private bool _ntripUseTls;

    [ObservableProperty]
    private bool _ntripForwardEnabled;

    [ObservableProperty]
    private bool _ntripUdpInputEnabled;

    /// <summary>
    /// A change here also raises a change notification for IsDarkTheme, so bindings on that
    /// property refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDarkTheme))]
    private bool _isLightTheme;

    /// <summary>
    /// A change to either transport flag also notifies IsNetworkConnection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNetworkConnection))]
    private bool _isTcpConnection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNetworkConnection))]
    private bool _isUdpConnection;

    /// <summary>
    /// Setting the port notifies CanConnect and makes ConnectCommand re-check whether it can run,
    /// so controls bound to it update with the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private string? _selectedPort;
}
