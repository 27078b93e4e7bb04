/*
 * Runs the sidebar's navigation commands: each sets CurrentView (and, for setup cards,
 * CurrentSetupSection) and then opens or closes the left panel and workspace to suit that view.
 * Opening Parameters starts one automatic fetch when nothing is loaded or loading, guarded by a
 * flag that SelectParameterView and SelectSidebarItem share. Static tables of sensor bit labels
 * and parameter name stems sit alongside. The nested ControlHost holds the view model and offers
 * helpers that run work on the Avalonia UI thread and turn doubles into JSON nodes.
 */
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
    private void ToggleSetupExpanded()
    {
        IsSetupExpanded = !IsSetupExpanded;
    }

    [RelayCommand]
    private void ToggleConfigExpanded()
    {
        IsConfigExpanded = !IsConfigExpanded;
    }

    [RelayCommand]
    private void SelectFlightView()
    {
        CurrentView = "Flight";
        // A pinned left panel stays open; an unpinned one collapses once a view is picked, and the
        // other Select commands follow the same rule.
        if (!IsLeftPanelPinned)
            IsLeftPanelExpanded = false;
    }

    [RelayCommand]
    private void SelectParameterView()
    {
        CurrentView = "Parameters";
        // The fetch starts only if none has been started automatically yet, no load is timing (the
        // stopwatch is running during a load), and the parameter list is still empty.
        if (!_hasAutoLoadedParameters && !_paramLoadStopwatch.IsRunning && _parameters.Count == 0)
        {
            // The flag is set before fetching, so a fetch that ends with no parameters is not
            // started again on a later visit.
            _hasAutoLoadedParameters = true;
            FetchParameters();
        }

        if (!IsLeftPanelPinned)
            IsLeftPanelExpanded = false;
    }

    [RelayCommand]
    private void SelectSetupView(string? section)
    {
        CurrentView = "Setup";
        // A null or blank section shows the setup placeholder.
        CurrentSetupSection = string.IsNullOrWhiteSpace(section) ? "" : section;
        if (!IsLeftPanelPinned)
            IsLeftPanelExpanded = false;
    }

    [RelayCommand]
    private void SelectPlanView()
    {
        CurrentView = "Plan";
        if (!IsLeftPanelPinned)
            IsLeftPanelExpanded = false;
    }

    [RelayCommand]
    private void ShowFirmwareView()
    {
        CurrentView = "Firmware";
        if (!IsLeftPanelPinned)
            IsLeftPanelExpanded = false;
    }

    [RelayCommand]
    private void SelectSidebarItem(SidebarItemViewModel? item)
    {
        if (item == null) return;

        // An entry keyed by a view name opens that view; every other key is a setup card. Flight and
        // Parameters are compared case-insensitively here, but the switch below matches exactly, so
        // a differently cased name falls through every case.
        var targetView = item.Section is "Flight" or "Parameters" or "Plan" or "Firmware" ? item.Section : "Setup";
        // Flight and Parameters skip the reselect toggle below, so clicking them again simply
        // shows them again.
        bool isStackedView =
               string.Equals(targetView, "Flight", StringComparison.OrdinalIgnoreCase)
            || string.Equals(targetView, "Parameters", StringComparison.OrdinalIgnoreCase);

        if (item.IsSelected && !isStackedView)
        {
            // Reselecting the setup card already on screen folds or unfolds the workspace instead
            // of navigating.
            if (CurrentView == "Setup" && CurrentSetupSection == item.Section)
            {
                ToggleWorkspaceCommand.Execute(null);
                return;
            }
        }

        switch (targetView)
        {
            case "Flight":
                CurrentView = "Flight";
                // Unlike SelectFlightView, this path forces the left panel open even when it is
                // unpinned.
                IsLeftPanelExpanded = true;
                break;
            case "Parameters":
                CurrentView = "Parameters";
                if (!_hasAutoLoadedParameters && !_paramLoadStopwatch.IsRunning && _parameters.Count == 0)
                {
                    _hasAutoLoadedParameters = true;
                    FetchParameters();
                }
                IsLeftPanelExpanded = true;
                break;
            case "Plan":
                CurrentView = "Plan";
                // Both panels close so the plan map gets the width.
                IsWorkspaceExpanded = false;
                IsLeftPanelExpanded = false;
                break;
            case "Firmware":
                // Firmware leaves the left panel and workspace as they were.
                CurrentView = "Firmware";
                break;
            case "Setup":
                // Clicking the section that is already showing toggles the workspace.
                bool inConfigMode =
                       CurrentView == "Setup"
                    && CurrentSetupSection == item.Section;

                if (inConfigMode)
                    ToggleWorkspace();
                else
                {
                    // Without a connection, a card of the Setup list (the vehicle's calibrations and
                    // outputs) is not opened; the status bar says so and nothing else changes. The
                    // Configuration list (SITL, joystick, NTRIP, …) stays open without a vehicle.
                    if (!IsConnected && SetupMenuItems.Contains(item))
                    {
                        StatusText = $"기체가 연결되어 있지 않아 {item.Title}을(를) 열 수 없습니다. 먼저 연결하세요.";
                        return;
                    }
                    CurrentSetupSection = item.Section;
                    // The left panel is opened only when arriving from another view; moving
                    // between setup cards keeps its current state.
                    if (CurrentView != "Setup")
                    {
                        CurrentView = "Setup";
                        if (!IsLeftPanelExpanded)
                            IsLeftPanelExpanded = true;
                    }
                    if (!IsWorkspaceExpanded)
                        IsWorkspaceExpanded = true;
                }
                break;
        }
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = "";
    }

    [RelayCommand]
    private void ClearGridSearch()
    {
        GridSearchText = "";
    }

    #endregion

    #region Config/Tuning page command impls (migrated from MainWindow.axaml.cs)

    /// <summary>
    /// Each of the 31 masks is a single, distinct bit, from 1 (bit 0) up to 1073741824 (bit 30), so
    /// a combined value can be checked against each entry; bit 31 has no label.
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
    /// Some entries, such as SERIAL and RNGFND, are name stems rather than complete parameter
    /// names.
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
    /// Read once when the type is initialised; on other platforms it is zero and
    /// GetCurrentProcessHandle is never called.
    /// </summary>
    private static readonly nint CurrentProcessHandle = OperatingSystem.IsWindows() ? GetCurrentProcessHandle() : IntPtr.Zero;

    #endregion

    #region Parameter mutation commands

    #endregion

    private sealed partial class ControlHost : IControlHost
    {
        /// <summary>
        /// The view model this host reads and drives.
        /// </summary>
        private readonly MainViewModel _vm;

        public ControlHost(MainViewModel vm)
        {
            _vm = vm;
        }

        private static Task<T> Ui<T>(Func<T> f)
        {
            // GetTask turns the dispatcher operation into a Task that completes with f's result
            // once f has run on the UI thread.
            return Dispatcher.UIThread.InvokeAsync(f).GetTask();
        }

        private static Task Ui(Action a)
        {
            return Dispatcher.UIThread.InvokeAsync(a).GetTask();
        }

        private static Task<T> UiAsync<T>(Func<Task<T>> f)
        {
            // For async delegates the returned task follows the task f produces, so callers wait
            // for the whole async work rather than only its start on the UI thread.
            return Dispatcher.UIThread.InvokeAsync(f);
        }

        private static Task UiAsync(Func<Task> f)
        {
            return Dispatcher.UIThread.InvokeAsync(f);
        }

        private static JsonNode? D(double v)
        {
            // JSON has no form for NaN or infinity, so such values become null: D(double.NaN)
            // gives null, while D(1.5) gives a node holding 1.5.
            if (!double.IsFinite(v))
            {
                return null;
            }

            return JsonValue.Create(v);
        }
    }
}
