/*
 * Holds the change hooks that the CommunityToolkit generators call after a generated property
 * setter stores a new value; the hook is skipped when the value is unchanged. Most hooks persist
 * the whole app configuration through SaveAppConfig. Some also push the new value into a service:
 * the relay settings go to MavLinkService, the VWorld key to MapTileSource, and the language to
 * the metadata service. Others keep linked view-model state in step, such as connection-type
 * flags, the port name and port info pair, IMU offset parameters, and connection-driven UI and
 * speech alerts.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Timers;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using GcsX.Views;
using Mapsui.Projections;
using Microsoft.Win32;
using TimerType = System.Timers.Timer;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    #region GPS Source

    [ObservableProperty]
    private double _ekfWorstVariance;

    [ObservableProperty]
    private bool _hasVibration;

    [ObservableProperty]
    private double _vibrationX;

    [ObservableProperty]
    private double _vibrationY;

    [ObservableProperty]
    private double _vibrationZ;

    [ObservableProperty]
    private uint _clippingCount;

    /// <summary>
    /// Each toggle also raises change notifications for the computed properties named in its
    /// attributes, so bindings to them refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAnyGpsSatelliteGraph))]
    [NotifyPropertyChangedFor(nameof(ShowGps1SatelliteGraphEffective))]
    private bool _showGps1SatelliteGraph = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAnyGpsSatelliteGraph))]
    [NotifyPropertyChangedFor(nameof(ShowGps2SatelliteGraphEffective))]
    private bool _showGps2SatelliteGraph;

    [ObservableProperty]
    private bool _isReconnectingAfterReboot;
    #endregion
    #region NTRIP

    /// <summary>
    /// Every NTRIP field saves the full configuration on each change, so typing into a text box
    /// saves once per keystroke.
    /// </summary>
    partial void OnNtripHostChanged(string value) => SaveAppConfig();
    partial void OnNtripPortChanged(int value) => SaveAppConfig();
    partial void OnNtripUsernameChanged(string value) => SaveAppConfig();
    partial void OnNtripPasswordChanged(string value) => SaveAppConfig();
    partial void OnNtripMountpointChanged(string value) => SaveAppConfig();
    partial void OnNtripUseTlsChanged(bool value) => SaveAppConfig();
    partial void OnNtripRtcmFilterChanged(string value) => SaveAppConfig();

    partial void OnNtripForwardEnabledChanged(bool value)
    {
        SaveAppConfig();
    }

    partial void OnNtripForwardHostChanged(string value)
    {
        SaveAppConfig();
    }

    partial void OnNtripForwardPortChanged(int value)
    {
        SaveAppConfig();
    }

    partial void OnNtripUdpInputEnabledChanged(bool value)
    {
        SaveAppConfig();
    }

    partial void OnNtripUdpInputPortChanged(int value)
    {
        SaveAppConfig();
    }

    partial void OnNtripUdpInputAllowedSourceChanged(string value)
    {
        SaveAppConfig();
    }
    #endregion
    #region Relay

    /// <summary>
    /// A null value is stored in the service as an empty string, while the view-model keeps the
    /// null.
    /// </summary>
    partial void OnRelayBaseUrlChanged(string value)
    {
        MavLinkService.RelayBaseUrl = value ?? string.Empty;
        SaveAppConfig();
    }

    partial void OnRelayDeviceCodeChanged(string value) => SaveAppConfig();

    partial void OnRelayGcsTokenChanged(string value)
    {
        MavLinkService.RelayGcsToken = value ?? string.Empty;
        SaveAppConfig();
    }
    #endregion

    #region Darwin Theme

    /// <summary>
    /// NeutralPortBg is raised by name because it is computed from the theme. Assigning it to the
    /// combo box while a flash is running would overwrite the flash colour, so in that case the
    /// background is left for the flash to restore.
    /// </summary>
    partial void OnIsLightThemeChanged(bool value)
    {
        ApplyThemeVariant(value);

        // NeutralPortBg 가 테마 의존 — 플래싱 중이 아닐 때만 갱신.
        OnPropertyChanged("NeutralPortBg");
        if (!_isFlashing)
            PortComboBoxBackground = NeutralPortBg;

        SaveAppConfig();
    }
    #endregion
    #region MAVLink Messages Panel Settings
    partial void OnMavLinkFontSizeChanged(double value) => SaveAppConfig();
    partial void OnStatusBarFontSizeChanged(double value) => SaveAppConfig();

    partial void OnKeepHudAspectRatioChanged(bool value) => SaveAppConfig();

    partial void OnMouseWheelSensitivityChanged(int value) => SaveAppConfig();
    partial void OnWhat3WordsApiKeyChanged(string value)
    {
        SaveAppConfig();
        // Map 페이지 overlay (W3W zoom in/out/select) hide/show — 사용자가 저장 직후 즉시 새 정책 반영.
        MapSearch?.RefreshW3WVisibility();
    }
    partial void OnVWorldApiKeyChanged(string value)
    {
        SaveAppConfig();
        MapTileSource.SetVWorldApiKey(value);
    }
    #endregion

    #region Property Change Handlers
    /// <summary>
    /// The value must match one of these labels exactly; any other string clears all three flags.
    /// </summary>
    partial void OnSelectedConnectionTypeChanged(string value)
    {
        IsSerialConnection = value == "Serial (COM)";
        IsTcpConnection = value == "TCP Network";
        IsUdpConnection = value == "UDP Network";
        RefreshRecentConnections();
        SaveAppConfig();
    }

    /// <summary>
    /// "Select Port" is a placeholder and is never remembered as the last used port.
    /// </summary>
    partial void OnSelectedPortChanged(string? value)
    {
        if (!string.IsNullOrEmpty(value) && value != "Select Port")
        {
            LastUsedPort = value;
            TriggerPortComboBoxFlash();
        }

        // A name that is not in Ports gives null here. If SelectedPortInfo was non-null before,
        // its handler then sets SelectedPort to null, and this handler runs again with null.
        SelectedPortInfo = Ports.FirstOrDefault(p => p.PortName == value);
        SaveAppConfig();
    }

    /// <summary>
    /// This and the SelectedPort handler assign each other. The loop stops because the generated
    /// setter ignores an equal value: a matching port sets the same name back and nothing more
    /// runs.
    /// </summary>
    partial void OnSelectedPortInfoChanged(PortInfo? value)
    {
        SelectedPort = value?.PortName;
        NotifyCanConnectChanged();
    }

    partial void OnSelectedBaudRateChanged(int value) => SaveAppConfig();
    partial void OnTcpHostChanged(string value) => SaveAppConfig();
    partial void OnTcpPortChanged(int value) => SaveAppConfig();
    partial void OnUdpHostChanged(string value) => SaveAppConfig();
    partial void OnUdpPortChanged(int value) => SaveAppConfig();

    /// <summary>
    /// The selection only copies host and port into the TCP or UDP fields, depending on the active
    /// connection type. Serial mode copies nothing.
    /// </summary>
    partial void OnSelectedRecentConnectionChanged(RecentConnection? value)
    {
        if (value == null)
            return;

        if (IsTcpConnection)
        {
            TcpHost = value.Host;
            TcpPort = value.Port;
        }
        else if (IsUdpConnection)
        {
            UdpHost = value.Host;
            UdpPort = value.Port;
        }

        // Clearing is posted to run after the current change notification finishes, so the same
        // entry can be picked again. The resulting null call returns at the guard above.
        Dispatcher.UIThread.Post(() => SelectedRecentConnection = null);
    }

    /// <summary>
    /// Any change of connection state refreshes every panel whose availability depends on a live
    /// link. Losing the link also clears the pending parameter suggestion.
    /// </summary>
    partial void OnIsConnectedChanged(bool value)
    {
        OnPropertyChanged(nameof(HasLiveVehicleState));
        ApplyParameterSuggestionCommand.NotifyCanExecuteChanged();
        if (!value)
            ActiveParameterSuggestion = null;

        // Connect/Disconnect 시 비행모드·Compass Manager(instances>0)·Confirmed 배지 갱신
        // Failsafe 읽기 전용 UI (읽기 버튼 또는 자동 다운로드 후 반영)
        Setup.NotifyFlightModesAndCompassChanged();
        Setup.SyncFailsafeUiFromParameters();
        Setup.NotifyConnectionChanged();
        OnPropertyChanged(nameof(IsFlightModesReady));
        OnPropertyChanged(nameof(IsFailsafeReady));
        DataFlashLog.DownloadDataFlashLogCommand.NotifyCanExecuteChanged();
        OnConnectionChangedForGpsGraph(value);

        if (value)
        {
            // 연결됨
            TtsService.Instance.SpeakAsync("기체 연결됨", false);
        }
        else
        {
            // An intentional drop consumes the flag here, so only the next drop counts as
            // intentional. An unexpected drop announces the loss and starts the repeating
            // reminder.
            if (_dropWasIntentional)
            {
                _dropWasIntentional = false;
                StopLinkLostReminder();
            }
            else
            {
                TtsService.Instance.SpeakAsync("기체 연결 끊김", false);
                StartLinkLostReminder();
            }
        }
    }
    #endregion

    #region Control Pipe Handlers
    /// <summary>
    /// The state is applied after saving, so the saved value and the running pipe follow the same
    /// value.
    /// </summary>
    partial void OnEnableControlPipeChanged(bool value)
    {
        SaveAppConfig();
        ApplyControlPipeState();
    }
    #endregion

    #region App Settings Handlers

    /// <summary>
    /// LastDirectory 변경 시 persist.
    /// </summary>
    partial void OnLastDirectoryChanged(string? value)
    {
        SaveAppConfig();
    }

    /// <summary>
    /// LogDownloadDirectory 변경 시 persist.
    /// </summary>
    partial void OnLogDownloadDirectoryChanged(string value)
    {
        SaveAppConfig();
    }

    /// <summary>
    /// UseMavLinkFtp (라디오) 변경 시 persist.
    /// </summary>
    partial void OnUseMavLinkFtpChanged(bool value)
    {
        SaveAppConfig();
    }

    /// <summary>
    /// Switching the language changes the metadata service first, so text refreshed next uses the
    /// new language.
    /// </summary>
    partial void OnIsKoreanLanguageChanged(bool value)
    {
        _metadataService.Language = value
            ? MetadataLanguage.Korean
            : MetadataLanguage.English;
        RefreshLanguageDependentText();
        SaveAppConfig();
    }
    #endregion

    #region Favorite Location Handling

    partial void OnSelectedFavoriteChanged(FavoriteLocation? value)
    {
        if (value != null)
        {
            RequestCenterOnLocation?.Invoke(value.Latitude, value.Longitude);
            // Cleared on a later UI turn for the same reason as recent connections; the null call
            // does nothing.
            Dispatcher.UIThread.Post(() => SelectedFavorite = null);
        }
    }
    #endregion

    #region IMU
    /// <summary>
    /// The UI value is divided by 100 before it becomes the parameter, so 25 writes 0.25. While
    /// _isSyncingInsOffsets is set, the parameter is not written and only the notifications run, so
    /// values loaded into the UI are not sent back. The X offset moves the top-view canvas Y, not
    /// X.
    /// </summary>
    partial void OnImu1OffsetXChanged(float value)
    {
        if (!_isSyncingInsOffsets) SetParameterDirectly("INS_POS1_X", value / 100f);
        OnPropertyChanged(nameof(Imu1CanvasY));
        OnPropertyChanged(nameof(Imu1OffsetDetails));
    }

    partial void OnImu1OffsetYChanged(float value)
    {
        if (!_isSyncingInsOffsets) SetParameterDirectly("INS_POS1_Y", value / 100f);
        // The Y offset drives the top-view canvas X; the axes are swapped compared with the offset
        // names.
        OnPropertyChanged(nameof(Imu1CanvasX));
        // SideCanvasX 도 같은 Y 입력에 종속.
        OnPropertyChanged(nameof(Imu1SideCanvasX));
        OnPropertyChanged(nameof(Imu1OffsetDetails));
    }

    partial void OnImu1OffsetZChanged(float value)
    {
        // ArduPilot 관례: POS_Z > 0 = Down (IMU가 GPS 아래). UI는 양수 = Up이므로 부호 반전.
        if (!_isSyncingInsOffsets) SetParameterDirectly("INS_POS1_Z", -value / 100f);
        OnPropertyChanged(nameof(Imu1SideCanvasY));
        OnPropertyChanged(nameof(Imu1OffsetDetails));
    }

    partial void OnImu2OffsetXChanged(float value)
    {
        if (!_isSyncingInsOffsets) SetParameterDirectly("INS_POS2_X", value / 100f);
        OnPropertyChanged(nameof(Imu2CanvasY));
        OnPropertyChanged(nameof(Imu2OffsetDetails));
    }

    partial void OnImu2OffsetYChanged(float value)
    {
        if (!_isSyncingInsOffsets) SetParameterDirectly("INS_POS2_Y", value / 100f);
        OnPropertyChanged(nameof(Imu2CanvasX));
        OnPropertyChanged(nameof(Imu2SideCanvasX));
        OnPropertyChanged(nameof(Imu2OffsetDetails));
    }

    partial void OnImu2OffsetZChanged(float value)
    {
        // Same inversion as IMU1: a UI value of 10 writes -0.1 to INS_POS2_Z.
        if (!_isSyncingInsOffsets) SetParameterDirectly("INS_POS2_Z", -value / 100f);
        OnPropertyChanged(nameof(Imu2SideCanvasY));
        OnPropertyChanged(nameof(Imu2OffsetDetails));
    }
    #endregion
}
