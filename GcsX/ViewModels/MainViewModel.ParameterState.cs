/*
 * Holds parameter-related UI state for the main view model as private fields, and the
 * CommunityToolkit [ObservableProperty] generator turns each one into a public property (for
 * example, _modifiedCount becomes ModifiedCount) that raises PropertyChanged only when the value
 * actually changes.
 */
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
    private string? _lastSelectedParameterPath;

    [ObservableProperty]
    private bool _isFlightModesReady;

    [ObservableProperty]
    private bool _isFailsafeReady;

    /// <summary>
    /// Any change to IsParametersReady also raises PropertyChanged for
    /// ShowParametersLoadingOverlay, so views bound to that derived property refresh along with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowParametersLoadingOverlay))]
    private bool _isParametersReady;

    [ObservableProperty]
    private bool _hasFileValues;

    [ObservableProperty]
    private int _modifiedCount;

    [ObservableProperty]
    private bool _isWriteProgressVisible;

    [ObservableProperty]
    private double _writeProgress;

    [ObservableProperty]
    private ParameterTreeNodeViewModel? _selectedNode;

    #endregion
}
