/*
 * Holds part of the main view model's observable state: the port choice, the connection flag, the
 * control-pipe flags, directories, progress values and the language. Each private field becomes a
 * generated public property. Its attributes make a change also raise notifications for dependent
 * properties and re-query commands, so bound views and buttons refresh without manual calls.
 */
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
    /// Changing the port re-raises CanConnect and re-queries ConnectCommand, so the connect button
    /// follows the new selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private PortInfo? selectedPortInfo;

    [ObservableProperty]
    private RecentConnection? selectedRecentConnection;

    /// <summary>
    /// A connection change refreshes four dependent properties and both the connect and disconnect
    /// commands. Dropping one of these attributes would leave that binding or button stale.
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
    /// Starts from Documents/GcsX/Logs instead of null, so downloads have a target
    /// before the user picks one.
    /// </summary>
    [ObservableProperty]
    private string? logDownloadDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GcsX", "Logs");

    [ObservableProperty]
    private LogAnalysisViewModel? activeLogAnalysis;

    [ObservableProperty]
    private double loadProgress;

    [ObservableProperty]
    private double ftpDownloadProgress;

    [ObservableProperty]
    private bool isFtpProgressVisible = true;

    /// <summary>
    /// Toggling this also refreshes IsEnglishLanguage and LeftPanelPinTooltip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEnglishLanguage))]
    [NotifyPropertyChangedFor(nameof(LeftPanelPinTooltip))]
    private bool isKoreanLanguage;
}
