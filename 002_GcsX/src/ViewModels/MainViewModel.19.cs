using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Controls;
using GcsX.Models;
using GcsX.Services;
using Microsoft.Win32;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    #region Sidebar

    [RelayCommand]
    private void ToggleWorkspace()
    {
        WorkspaceClosed = !WorkspaceClosed;
    }

    [RelayCommand]
    private void ToggleLeftPanelPin()
    {
        PinLeftPanel = !PinLeftPanel;
        // Pinning also opens the panel and unpinning closes it, so open state always follows the
        // pin right after a toggle.
        IsLeftPanelOpen = PinLeftPanel;
        SelectedView = CurrentView;
    }

    [RelayCommand]
    private void ToggleSetupExpanded()
    {
        SetupExpanded = !SetupExpanded;
    }

    [RelayCommand]
    private void ToggleConfigExpanded()
    {
        ConfigExpanded = !ConfigExpanded;
    }

    [RelayCommand]
    private void SelectFlightView()
    {
        SelectedSidebarItem = null;
        ConfigOpen = false;
        CurrentView = "Flight";
        // An unpinned panel closes after navigation; a pinned one stays as it is.
        if (!PinLeftPanel)
            IsLeftPanelOpen = false;
    }

    [RelayCommand]
    private void SelectParameterView()
    {
        SelectedSidebarItem = null;
        ConfigOpen = false;
        CurrentView = "Parameters";
        // Auto-load runs at most once per instance, and only when nothing is loading and no rows
        // exist, so returning to the view never refetches on its own.
        if (!_hasAutoLoadedParameters && !IsParameterLoading && ParameterRows.Count == 0)
        {
            _hasAutoLoadedParameters = true;
            _ = LoadParametersAsync();
        }

        if (!PinLeftPanel)
            IsLeftPanelOpen = false;
    }

    [RelayCommand]
    private void SelectSetupView(string? section)
    {
        SelectedSidebarItem = null;
        ConfigOpen = false;
        CurrentView = "Flight";
        // A null or blank section falls back to "Home".
        SelectedSetupSection = string.IsNullOrWhiteSpace(section) ? "Home" : section;
        if (!PinLeftPanel)
            IsLeftPanelOpen = false;
    }

    [RelayCommand]
    private void SelectPlanView()
    {
        SelectedSidebarItem = null;
        ConfigOpen = false;
        CurrentView = "Plan";
        if (!PinLeftPanel)
            IsLeftPanelOpen = false;
    }

    [RelayCommand]
    private void ShowFirmwareView()
    {
        SelectedSidebarItem = null;
        ConfigOpen = false;
        CurrentView = FirmwareSectionValue;
        if (!PinLeftPanel)
            IsLeftPanelOpen = false;
    }

    /// <summary>
    /// Routes a sidebar click to its view. Re-clicking an open, non-stacked item whose config
    /// section is already showing collapses the workspace instead of navigating.
    /// </summary>
    [RelayCommand]
    private void SelectSidebarItem(SidebarItemViewModel? item)
    {
        if (item == null) return;

        var targetView = item.ViewName;
        // Flight and Parameters are compared case-insensitively here, but the switch below matches
        // ViewName exactly, so a differently cased name falls through every case.
        bool isStackedView =
               string.Equals(targetView, "Flight", StringComparison.OrdinalIgnoreCase)
            || string.Equals(targetView, "Parameters", StringComparison.OrdinalIgnoreCase);

        if (item.IsOpen && !isStackedView)
        {
            if (CurrentView == "Config" && ConfigSection == item.SetupKey)
            {
                ToggleWorkspaceCommand.Execute(null);
                return;
            }
        }

        switch (item.ViewName)
        {
            case "Flight":
                SelectedSidebarItem = null;
                ConfigOpen = false;
                CurrentView = "Flight";
                IsLeftPanelOpen = true;
                break;
            case "Parameters":
                SelectedSidebarItem = null;
                ConfigOpen = false;
                CurrentView = "Parameters";
                if (!_hasAutoLoadedParameters && !IsParameterLoading && ParameterRows.Count == 0)
                {
                    _hasAutoLoadedParameters = true;
                    _ = LoadParametersAsync();
                }
                IsLeftPanelOpen = true;
                break;
            case "Plan":
                SelectedSidebarItem = null;
                ConfigOpen = false;
                CurrentView = "Plan";
                // The mission count is refreshed only on the first Plan visit; later visits rely
                // on whatever keeps it current.
                if (!_hasMissionPageBeenVisited)
                {
                    _hasMissionPageBeenVisited = true;
                    RefreshMissionPlanCount();
                }
                WorkspaceClosed = true;
                IsLeftPanelOpen = false;
                // A mission connect is started only when control is allowed and the planner link
                // is not ready yet; it is fire-and-forget.
                if (IsVehicleControlAllowed && !IsMissionPlannerConnectionReady)
                {
                    _ = DispatchMissionConnectToVehicleAsync();
                }
                break;
            case "Firmware":
                SelectedSidebarItem = null;
                ConfigOpen = false;
                CurrentView = "Firmware";
                break;
            case "Setup":
                SelectedSidebarItem = null;
                ConfigOpen = false;
                // With a Copter or Plane category, setup lives inside the Flight view; clicking
                // the active config section again toggles the workspace.
                if (SelectedEcuCategory is "Copter" or "Plane")
                {
                    bool inConfigMode =
                           IsInConfigMode
                        && CurrentView == "Config"
                        && ConfigSection == item.SetupKey;

                    if (inConfigMode)
                        ToggleWorkspace();
                    else
                    {
                        CurrentView = "Flight";
                        if (WorkspaceClosed)
                            OpenWorkspaceFromGuard();
                    }
                }
                else
                {
                    // Without a connection, setup is not opened; the transport gate is requested
                    // instead and nothing else changes.
                    if (!IsConnected)
                    {
                        RequestTransportGate("ParameterWrite");
                        return;
                    }
                    // Forces the category to Copter before entering Setup, so the next Setup click
                    // takes the Copter/Plane branch above.
                    SelectedEcuCategory = "Copter";
                    SelectedSetupSection = item.SetupKey;
                    if (CurrentView != "Setup")
                    {
                        CurrentView = "Setup";
                        if (!IsLeftPanelOpen)
                            IsLeftPanelOpen = true;
                    }
                }
                break;
        }
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SidebarSearchQuery = "";
    }

    [RelayCommand]
    private void ClearGridSearch()
    {
        SearchText = "";
    }

    #endregion

    #region Config/Tuning page command impls (migrated from MainWindow.axaml.cs)

    /// <summary>
    /// Each label maps one distinct bit, 1 through 1&lt;&lt;30, so a status mask can be decoded bit
    /// by bit.
    /// </summary>
    private static readonly (uint Bit, string Label)[] SensorBitLabels =
    {
        (1u, "자이로"),
        (2u, "가속도계"),
        (4u, "지자기"),
        (8u, "기압계"),
        (16u, "차압계"),
        (32u, "GPS"),
        (64u, "광류 센서"),
        (128u, "비전 위치"),
        (256u, "레이저 거리계"),
        (512u, "외부 기준 위치"),
        (1024u, "각속도 제어"),
        (2048u, "자세 안정화"),
        (4096u, "요 제어"),
        (8192u, "고도 제어"),
        (16384u, "수평 위치 제어"),
        (32768u, "모터 출력"),
        (65536u, "RC 수신기"),
        (131072u, "자이로 2"),
        (262144u, "가속도계 2"),
        (524288u, "지자기 2"),
        (1048576u, "지오펜스"),
        (2097152u, "AHRS"),
        (4194304u, "지형 (Terrain)"),
        (8388608u, "모터 역회전"),
        (16777216u, "로깅"),
        (33554432u, "배터리"),
        (67108864u, "근접 센서"),
        (134217728u, "위성 통신"),
        (268435456u, "사전 점검 (Pre-arm)"),
        (536870912u, "장애물 회피"),
        (1073741824u, "추진계 (ESC/모터)")
    };

    /// <summary>
    /// Prefix list for parameters whose change alters which other parameters exist; "SERIAL" and
    /// "RNGFND" match whole families.
    /// </summary>
    private static readonly string[] TreeChangingParamPrefixes =
    {
        "BATT_MONITOR",
        "BATT2_MONITOR",
        "FRAME_CLASS",
        "FRAME_TYPE",
        "MOT_PWM_TYPE",
        "GPS_TYPE",
        "GPS_TYPE2",
        "EK3_ENABLE",
        "EK2_ENABLE",
        "SCR_ENABLE",
        "CAN_P1_DRIVER",
        "CAN_P2_DRIVER",
        "SERIAL",
        "RNGFND",
        "FLOW_TYPE",
        "MOUNT1_TYPE"
    };

    /// <summary>
    /// Only obtained on Windows; elsewhere it stays IntPtr.Zero.
    /// </summary>
    private static readonly nint CurrentProcessHandle = OperatingSystem.IsWindows() ? GetCurrentProcessHandle() : IntPtr.Zero;

    [RelayCommand]
    private void ToggleOriginalFilter()
    {
        IsChangedFilterActive = false;
        ShowOriginalOnly = !ShowOriginalOnly;
    }

    [RelayCommand]
    private void ToggleFileFilter()
    {
        IsChangedFilterActive = false;
        ShowFileOnly = !ShowFileOnly;
    }

    [RelayCommand]
    private void ShowAllFilter()
    {
        IsChangedFilterActive = false;
        ShowOriginalOnly = false;
        ShowFileOnly = false;
    }

    [RelayCommand(CanExecute = nameof(CanUndoParam))]
    private void UndoParam()
    {
        UndoParameter();
    }

    [RelayCommand(CanExecute = nameof(CanRedoParam))]
    private void RedoParam()
    {
        RedoParameter();
    }

    [RelayCommand(CanExecute = nameof(CanApplyParameterSuggestion))]
    private void ApplyParameterSuggestion()
    {
        var suggestion = SelectedParameterSuggestion;
        if (suggestion == null)
        {
            return;
        }

        TryApplyAdvisorSuggestion(suggestion);
    }

    [RelayCommand]
    private Task OpenLogReplay()
    {
        var win = new Views.LogReplayWindow
        {
            DataContext = new LogReplayViewModel(GetActiveHost())
        };
        // Replay is dereferenced with !, so this handler assumes Replay is set by the time a
        // session loads.
        win.SessionLoadedForReplayPanel += reader =>
        {
            Replay!.ApplyBootstrapSession(reader);
        };
        win.Show();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void RefreshNow()
    {
        RefreshRelayTimer(AppConfig.DefaultTimerMs);
    }

    /// <summary>
    /// Any mode other than "Reduce" or "Max", including null, selects normal speed. Exactly one of
    /// the three flags is true afterwards.
    /// </summary>
    [RelayCommand]
    private void SetUpdateSpeed(string? mode)
    {
        if (string.Equals(mode, "Reduce", StringComparison.OrdinalIgnoreCase))
        {
            IsNormalSpeedActive = false;
            IsReducedSpeedActive = true;
            IsMaxSpeedActive = false;
        }
        else if (string.Equals(mode, "Max", StringComparison.OrdinalIgnoreCase))
        {
            IsNormalSpeedActive = false;
            IsReducedSpeedActive = false;
            IsMaxSpeedActive = true;
        }
        else
        {
            IsNormalSpeedActive = true;
            IsReducedSpeedActive = false;
            IsMaxSpeedActive = false;
        }

        RefreshRelayTimer();
    }

    [RelayCommand]
    private void ToggleGps1SatelliteGraph()
    {
        Gps1SatelliteGraphExpanded = !Gps1SatelliteGraphExpanded;
    }

    [RelayCommand]
    private void ToggleGps2SatelliteGraph()
    {
        Gps2SatelliteGraphExpanded = !Gps2SatelliteGraphExpanded;
    }

    [RelayCommand(CanExecute = nameof(IsVehicleControlAllowed))]
    private void SetFlightMode(string? mode)
    {
        // Re-checked because Execute can be called directly, bypassing CanExecute.
        if (!IsVehicleControlAllowed)
        {
            return;
        }

        // Null or blank modes become "-", which matches no case below but is still dispatched as a
        // mode change.
        var normalizedMode = string.IsNullOrWhiteSpace(mode) ? "-" : mode.Trim();
        SelectedUnifiedMode = normalizedMode;

        // Each known mode writes a fixed number into its own slot (Mode1..Mode6); other slots keep
        // their previous values.
        switch (normalizedMode)
        {
            case "Stabilize":
                Mode1 = 0;
                SetFlightModeButtonSelection(stabilize: true);
                break;
            case "Loiter":
                Mode2 = 5;
                SetFlightModeButtonSelection(loiter: true);
                break;
            case "RTL":
                Mode3 = 6;
                SetFlightModeButtonSelection(rtl: true);
                break;
            case "AltHold":
                Mode4 = 2;
                SetFlightModeButtonSelection(altHold: true);
                break;
            case "PosHold":
                Mode5 = 16;
                SetFlightModeButtonSelection(posHold: true);
                break;
            case "Auto":
                Mode6 = 3;
                SetFlightModeButtonSelection(auto: true);
                break;
        }

        DispatchCommand(
            new ChangeModeCommand(normalizedMode),
            _ => Dispatcher.UIThread.Post(() =>
            {
                StatusText = $"Flight Mode set: {normalizedMode}";
            }));
    }

    [RelayCommand(CanExecute = nameof(IsVehicleControlAllowed))]
    private void ArmVehicle()
    {
        if (!IsVehicleControlAllowed)
        {
            return;
        }

        DispatchArmCommand(
            new ArmCommand(),
            message => Dispatcher.UIThread.Post(() => StatusText = $"Armed: {message}"));
    }

    [RelayCommand(CanExecute = nameof(IsVehicleControlAllowed))]
    private void DisarmVehicle()
    {
        if (!IsVehicleControlAllowed)
        {
            return;
        }

        DispatchArmCommand(
            new DisarmCommand(),
            message => Dispatcher.UIThread.Post(() => StatusText = $"Disarmed: {message}"));
    }

    #endregion

    private sealed record AppConfigSnapshot(List<string> StatusItemOrder, List<string> HiddenStatusItems, List<FavoriteLocation> Favorites, List<string> RtspUrls, List<RtspSessionConfig> RtspSessions, List<string> RecentTcpConnections, List<string> RecentUdpConnections);

    #region Parameter mutation commands

    /// <summary>
    /// Resets every loaded parameter that has a known default and differs from it, then reloads.
    /// Requires an active, connected link; otherwise it returns without touching state.
    /// </summary>
    [RelayCommand]
    private async Task ResetDefaultsAsync()
    {
        var connection = ActiveConnection;
        if (connection == null || !connection.IsConnected)
        {
            return;
        }

        var reloadParameters = false;

        try
        {
            // Fetching stays locked for the whole batch so a parameter refresh cannot interleave
            // with the reset writes; the finally block always releases it.
            IsParameterFetchLocked = true;
            var pendingCommands = new List<ParamCommand>();
            var failures = new List<string>();

            foreach (var row in ParameterRows)
            {
                if (!ParameterDefaults.TryGetValue(row.Name, out var defaultVal))
                {
                    continue;
                }

                // Values within 1e-9 of the default count as equal, so rows already at default
                // send nothing and do not trigger a reload.
                if (Math.Abs(row.Value - defaultVal) < 1e-9)
                {
                    continue;
                }

                // The default is narrowed to float for the wire command, so a double default with
                // more precision than float is rounded before sending.
                pendingCommands.Add(new ParamCommand(row.Name, (float)defaultVal));
            }

            foreach (var command in pendingCommands)
            {
                try
                {
                    // Each send is isolated so one failing parameter does not stop the rest;
                    // failures are only collected and reported afterwards.
                    connection.SendCommand(command);
                }
                catch (Exception ex)
                {
                    failures.Add($"{command.ParamName}: {ex.Message}");
                }
            }

            // The pause gives the vehicle time to apply writes before the list is re-read. A
            // reload happens only if at least one command was queued, even if all of them failed.
            if (pendingCommands.Count > 0)
            {
                await Task.Delay(350);
                reloadParameters = true;
            }

            if (failures.Count == 0)
            {
                // The denominator is the larger of the defaults table size and the queued count.
                // For example, 12 changed rows against 800 known defaults reads "12/800".
                StatusText = pendingCommands.Count == 0
                    ? "Parameters are already at defaults"
                    : $"Reset commands sent: {pendingCommands.Count}/{Math.Max(ParameterDefaults.Count, pendingCommands.Count)}";
            }
            else
            {
                // Clamped at zero, although failures cannot exceed pendingCommands here since each
                // command adds at most one failure.
                var successCount = Math.Max(0, pendingCommands.Count - failures.Count);
                // Only the first two failures are shown to keep the status line short; for example
                // 5 failures still show 2 names.
                var detail = string.Join(", ", failures.Take(2));
                StatusText = $"Reset partial: {successCount}/{Math.Max(ParameterDefaults.Count, pendingCommands.Count)} commands sent ({detail})";
                AppendMessageCenterEvent(SeverityWarning, "Reset Defaults", $"Failed parameters: {detail}");
            }
        }
        finally
        {
            // Runs on both success and exception paths, so the delay and unlock always happen
            // before any reload.
            await Task.Delay(350);
            ParameterFlowBanner = string.Empty;
            IsParameterFetchLocked = false;
            if (reloadParameters)
            {
                // Reload starts only after the lock is cleared, so the fetch is not blocked by
                // IsParameterFetchLocked.
                await LoadParametersAsync();
            }
        }
    }

    #endregion

    private sealed partial class ControlHost : IControlHost
    {
        private readonly MainViewModel _vm;

        public ControlHost(MainViewModel vm)
        {
            _vm = vm;
        }

        /// <summary>
        /// The synchronous helpers marshal the delegate to the UI thread and expose the result as a
        /// Task, for callers on any thread.
        /// </summary>
        private static Task<T> Ui<T>(Func<T> f)
        {
            return Dispatcher.UIThread.InvokeAsync(f).GetTask();
        }

        private static Task Ui(Action a)
        {
            return Dispatcher.UIThread.InvokeAsync(a).GetTask();
        }

        private static Task<T> UiAsync<T>(Func<Task<T>> f)
        {
            return Dispatcher.UIThread.InvokeAsync(f);
        }

        private static Task UiAsync(Func<Task> f)
        {
            return Dispatcher.UIThread.InvokeAsync(f);
        }

        /// <summary>
        /// Non-finite numbers (NaN, infinities) become null because JSON has no literal for them;
        /// for example NaN yields a JSON null instead of a serialization error.
        /// </summary>
        private static JsonNode? D(double v)
        {
            if (!double.IsFinite(v))
            {
                return null;
            }

            return JsonValue.Create(v);
        }
    }
}
