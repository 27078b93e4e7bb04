using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Controls;
using GcsX.Models;
using GcsX.Services;
using SkiaSharp;
using System;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace GcsX.ViewModels;

// partial：本类的成员分布在多个源码文件中，共同组成同一个类。
public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    // #region（定义） / #endregion（结束） 是折叠代码块用的。
    #region 属性

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SetupViewTitle))]
    [NotifyPropertyChangedFor(nameof(SetupCategoryTitle))]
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
    private string _currentSetupSection = "";

    // [ObservableProperty]：源生成器据此根据一个私有字段自动生成公开属性。
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SetupExpandedIcon))]
    private bool _isSetupExpanded = true;

    /// <summary>
    /// Both sections start expanded. Changing this value also raises a notification for
    /// ConfigExpandedIcon, so the icon follows the state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConfigExpandedIcon))]
    private bool _isConfigExpanded = true;

    [ObservableProperty]
    private string? _lastSelectedParameterPath;

    [ObservableProperty]
    private bool _isFlightModesReady;

    [ObservableProperty]
    private bool _isFailsafeReady;

    /// <summary>
    /// A change to the parameters-ready flag also raises a notification for
    /// ShowParametersLoadingOverlay, so the loading overlay updates whenever this flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowParametersLoadingOverlay))]
    private bool _isParametersReady;

    /// <summary>
    /// Changing the search text also raises a notification for HasSearchText. Its default is an
    /// empty string rather than null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearchText))]
    private string _searchText = "";

    /// <summary>
    /// The grid search is a separate field from the tree search. Changing it raises a notification
    /// for HasGridSearchText only.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGridSearchText))]
    private string _gridSearchText = "";

    // ObservableCollection<T> 是一个有序可变集合 + 变更通知：集合元素变动时能发通知。
    [ObservableProperty]
    private ObservableCollection<string> _gridFilterOptions = [];

    /// <summary>
    /// Changing the filter raises change notifications for the three filter backgrounds and the
    /// three active flags, so the filter buttons in the view update from this one value. The
    /// default "Original" makes that filter active at start.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValueFilterBg))]
    [NotifyPropertyChangedFor(nameof(OriginalFilterBg))]
    [NotifyPropertyChangedFor(nameof(FileFilterBg))]
    [NotifyPropertyChangedFor(nameof(IsOriginalFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsFileFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsGridFilterActive))]
    private string _selectedGridFilter = "Original";

    [ObservableProperty]
    private bool _hasFileValues;

    // ObservableCollection<ParameterTreeNodeViewModel>参数树的根节点列表。
    [ObservableProperty]
    private ObservableCollection<ParameterTreeNodeViewModel> _parameterTree = [];

    [ObservableProperty]
    private string _droneId = "";

    /// <summary>
    /// This count and ModifiedCountColor are separate fields. Setting one does not notify or update
    /// the other.
    /// </summary>
    [ObservableProperty]
    private int _modifiedCount;

    // 工具包根据字段名推导生成属性 ModifiedCountColor
    [ObservableProperty]
    private string _modifiedCountColor = "#6C757D"; // 灰色 = 无修改

    /// <summary>
    /// These three fields are separate from one another. Changing the progress does not show or
    /// hide the bar by itself.
    /// </summary>
    [ObservableProperty]
    private bool _isWriteProgressVisible;

    [ObservableProperty]
    private double _writeProgress;

    [ObservableProperty]
    private string _writeProgressText = "";

    [ObservableProperty]
    private ParameterTreeNodeViewModel? _selectedNode;

    #endregion

}
