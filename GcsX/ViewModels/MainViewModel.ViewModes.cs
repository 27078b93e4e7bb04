/*
 * Holds the main view model's view-mode and workspace-panel flags as observable properties
 * generated by CommunityToolkit.Mvvm. For each field, the toolkit generates a public property (for
 * example IsSetupView from _isSetupView). When that setter receives a different value, it raises
 * PropertyChanged for the property itself and then for every name listed in its
 * NotifyPropertyChangedFor attributes, so bindings on those derived properties re-read them. Every
 * flag starts as false.
 */
using System;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    /// <summary>
    /// A change here re-notifies the column widths, the min/max limits, the sidebar state and the
    /// toggle glyph and tooltip, so everything bound to the panel layout refreshes together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionColumnWidth))]
    [NotifyPropertyChangedFor(nameof(WorkspaceColumnWidth))]
    [NotifyPropertyChangedFor(nameof(SplitterColumnWidth))]
    [NotifyPropertyChangedFor(nameof(BothPanelsExpanded))]
    [NotifyPropertyChangedFor(nameof(IsSidebarExpanded))]
    [NotifyPropertyChangedFor(nameof(LeftColumnMinWidth))]
    [NotifyPropertyChangedFor(nameof(LeftColumnMaxWidth))]
    [NotifyPropertyChangedFor(nameof(WorkspaceMinWidth))]
    [NotifyPropertyChangedFor(nameof(WorkspacePanelToggleGlyph))]
    [NotifyPropertyChangedFor(nameof(WorkspacePanelToggleTooltip))]
    private bool _isWorkspaceExpanded = false;

    /// <summary>
    /// Raises ShowFlightArea but not ShowPlanArea. IsParameterView and ShowParameterColumns are
    /// raised by each of these view flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsParameterView))]
    [NotifyPropertyChangedFor(nameof(ShowParameterColumns))]
    [NotifyPropertyChangedFor(nameof(ShowFlightArea))]
    private bool _isFlightView = false;

    /// <summary>
    /// Mirrors the flight flag: it raises ShowPlanArea but not ShowFlightArea.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsParameterView))]
    [NotifyPropertyChangedFor(nameof(ShowParameterColumns))]
    [NotifyPropertyChangedFor(nameof(ShowPlanArea))]
    private bool _isPlanView = false;

    /// <summary>
    /// Unlike the flight and plan flags, this one also raises both ShowFlightArea and ShowPlanArea,
    /// besides its own ShowFirmwareArea.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsParameterView))]
    [NotifyPropertyChangedFor(nameof(ShowParameterColumns))]
    [NotifyPropertyChangedFor(nameof(ShowFlightArea))]
    [NotifyPropertyChangedFor(nameof(ShowPlanArea))]
    [NotifyPropertyChangedFor(nameof(ShowFirmwareArea))]
    private bool _isFirmwareView = false;

    /// <summary>
    /// Besides the area flags, this refreshes the setup title, icon and description, each
    /// Is…Selected page flag and ShowSetupPlaceholder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsParameterView))]
    [NotifyPropertyChangedFor(nameof(ShowParameterColumns))]
    [NotifyPropertyChangedFor(nameof(ShowFlightArea))]
    [NotifyPropertyChangedFor(nameof(ShowPlanArea))]
    [NotifyPropertyChangedFor(nameof(ShowSetupArea))]
    [NotifyPropertyChangedFor(nameof(SetupViewTitle))]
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
    private bool _isSetupView = false;
}
