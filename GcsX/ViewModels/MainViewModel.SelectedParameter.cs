/*
 * Holds the editing state for the selected parameter, along with base and rover offsets and CPU
 * and memory usage figures. Each field is marked for the MVVM toolkit's source generator, which
 * turns it into a public property that raises change notifications. Some fields also make the
 * generator notify dependent computed properties, so bound views re-read those values whenever the
 * field changes.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GcsX.Models;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    /// <summary>
    /// Setting the selected grid item also raises a change notification for IsWriteSelectedEnabled,
    /// so a binding to that flag is re-evaluated.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWriteSelectedEnabled))]
    private ParameterTreeNodeViewModel _selectedGridItem;
    /// <summary>
    /// The type is nullable, so a minimum can be absent. A change to this bound or to the maximum
    /// refreshes both the range text and the out-of-range flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedParamRangeText))]
    [NotifyPropertyChangedFor(nameof(IsSelectedValueOutOfRange))]
    private float? _selectedParamMin;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedParamRangeText))]
    [NotifyPropertyChangedFor(nameof(IsSelectedValueOutOfRange))]
    private float? _selectedParamMax;
    [ObservableProperty] private bool _selectedParamReadOnly;
    [ObservableProperty] private float _selectedParamValue;
    [ObservableProperty] private ParameterOption _selectedEnumOption;
    [ObservableProperty] private bool _hasDroneIdParam;
    [ObservableProperty] private string _selectedDroneClass;
    [ObservableProperty] private bool _hasFcsIdParam;
    [ObservableProperty] private string _selectedFc;
    [ObservableProperty] private bool _isEnumEditorVisible;
    [ObservableProperty] private bool _isBitmaskEditorVisible;
    [ObservableProperty] private bool _isNumericEditorVisible;
    [ObservableProperty] private bool _isMovingBaseRtkSelected;
    [ObservableProperty] private float _baseOffsetX;
    [ObservableProperty] private float _baseOffsetY;
    [ObservableProperty] private float _baseOffsetZ;
    [ObservableProperty] private float _roverOffsetX;
    [ObservableProperty] private float _roverOffsetY;
    [ObservableProperty] private float _roverOffsetZ;
    /// <summary>
    /// The type is nullable. Assigning it also raises a change notification for
    /// HasParameterSuggestion, so views bound to that flag update together with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasParameterSuggestion))]
    private ParameterSuggestion? _activeParameterSuggestion;
    [ObservableProperty] private double _systemCpuUsage;
    [ObservableProperty] private double _processCpuUsage;
    [ObservableProperty] private double _systemMemoryUsage;
}
