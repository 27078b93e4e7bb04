/*
 * Describes what a parameters view works against: a searchable parameter tree with selection,
 * loading overlay and connection state; commands to load, save, fetch, apply file values, write
 * and reset to defaults; a flat grid with its own search text and status filter chips; and
 * first-time setup inputs for drone class, Fc choice and moving-base RTK offsets, with canvas
 * positions exposed read-only.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.ViewModels;

public interface IParametersViewModel
{
    /// <summary>
    /// GridLength is Avalonia's layout type, so this width can hold pixel, star or auto sizing.
    /// </summary>
    GridLength MiddleColumnWidth { get; set; }
    bool ShowParameterColumns { get; }
    bool IsFirmwareView { get; }
    string SearchText { get; set; }
    bool HasSearchText { get; }
    IRelayCommand ClearSearchCommand { get; }
    ObservableCollection<ParameterTreeNodeViewModel> ParameterTree { get; }
    ParameterTreeNodeViewModel SelectedNode { get; set; }
    bool ShowParametersLoadingOverlay { get; }
    string DroneId { get; }
    bool IsConnected { get; }
    bool HasFileValues { get; }
    bool IsWriteSelectedEnabled { get; }
    bool ShowWriteActions { get; }
    /// <summary>
    /// The IAsyncRelayCommand members wrap task-returning work and expose its running state, unlike
    /// the plain IRelayCommand ones.
    /// </summary>
    IAsyncRelayCommand LoadFromFileCommand { get; }
    IAsyncRelayCommand SaveToFileCommand { get; }
    IRelayCommand FetchParametersCommand { get; }
    IRelayCommand ApplyAllFileValuesCommand { get; }
    IAsyncRelayCommand ResetDefaultsCommand { get; }
    IRelayCommand WriteSelectedParameterCommand { get; }
    IAsyncRelayCommand WriteAllModifiedCommand { get; }
    bool IsResetDefaultsEnabled { get; }
    // Grid search and the status filter chips.
    string GridSearchText { get; set; }
    bool HasGridSearchText { get; }
    IRelayCommand ClearGridSearchCommand { get; }
    ObservableCollection<string> GridFilterOptions { get; }
    string SelectedGridFilter { get; set; }
    bool IsGridFilterActive { get; }
    ObservableCollection<ParameterTreeNodeViewModel> GridParameters { get; }
    /// <summary>
    /// Declared nullable, unlike SelectedNode, so the grid may have no selection.
    /// </summary>
    ParameterTreeNodeViewModel? SelectedGridItem { get; set; }
    IRelayCommand ShowAllFilterCommand { get; }
    /// <summary>
    /// Chip backgrounds come as strings; the show-all chip has no active flag of its own.
    /// </summary>
    string ValueFilterBg { get; }
    IRelayCommand ToggleOriginalFilterCommand { get; }
    string OriginalFilterBg { get; }
    bool IsOriginalFilterActive { get; }
    IRelayCommand ToggleFileFilterCommand { get; }
    string FileFilterBg { get; }
    bool IsFileFilterActive { get; }
    // First-time setup questions
    bool HasDroneIdParam { get; }
    ObservableCollection<string> DroneClassOptions { get; }
    /// <summary>
    /// SelectedDroneClass and SelectedFc are nullable, so either can stay unset.
    /// </summary>
    string? SelectedDroneClass { get; set; }
    bool IsDroneClassRockFc { get; }
    ObservableCollection<string> FcOptions { get; }
    string? SelectedFc { get; set; }
    bool IsMovingBaseRtkEnabled { get; }
    bool IsMovingBaseRtkSelected { get; set; }
    /// <summary>
    /// Offsets are settable floats per axis for base and rover, while the canvas coordinates,
    /// including the separate Side pairs, are read-only doubles.
    /// </summary>
    float BaseOffsetX { get; set; }
    float BaseOffsetY { get; set; }
    float BaseOffsetZ { get; set; }
    float RoverOffsetX { get; set; }
    float RoverOffsetY { get; set; }
    float RoverOffsetZ { get; set; }
    double BaseCanvasX { get; }
    double BaseCanvasY { get; }
    double RoverCanvasX { get; }
    double RoverCanvasY { get; }
    double BaseSideCanvasX { get; }
    double BaseSideCanvasY { get; }
    double RoverSideCanvasX { get; }
    double RoverSideCanvasY { get; }
}
