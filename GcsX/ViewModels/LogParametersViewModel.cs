/*
 * Shows parameters taken from a log without allowing edits. The constructor parses the text values
 * to floats and builds a tree of them, filtered by SearchText. The leaf parameters under the
 * selected tree node fill a grid, which has its own search and a "Diff from File" filter. A
 * parameter file loaded for comparison is kept in _fileValues and its values are copied onto the
 * tree nodes. Every tree rebuild creates new nodes, so those values are copied again after each
 * rebuild. Saving writes the log values through FileService to a stream supplied by the host's
 * picker delegate, while write and fetch members return null or false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;

namespace GcsX.ViewModels;

public partial class LogParametersViewModel : ViewModelBase, IParametersViewModel
{
    /// <summary>
    /// Optional. When null, tree nodes get no default, units, range, description or options.
    /// </summary>
    private readonly ParameterMetadataService? _metadataService;
    /// <summary>
    /// Log values keyed by parameter name. They are filled only in the constructor and feed both
    /// the tree and SaveToFileAsync.
    /// </summary>
    private readonly Dictionary<string, float> _parameters = new();
    /// <summary>
    /// Values from the last loaded comparison file. This stays null until a load gets a stream, and
    /// each later load replaces it.
    /// </summary>
    private Dictionary<string, float>? _fileValues;

    [ObservableProperty]
    private GridLength _middleColumnWidth = new GridLength(280);

    /// <summary>
    /// Changing the search text rebuilds the whole tree through OnSearchTextChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearchText))]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ParameterTreeNodeViewModel> _parameterTree = new();

    [ObservableProperty]
    private ParameterTreeNodeViewModel? _selectedNode;

    [ObservableProperty]
    private bool _hasFileValues;

    [ObservableProperty]
    private string _statusText = "Read-only parameters extracted from log file";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGridSearchText))]
    private string _gridSearchText = string.Empty;

    /// <summary>
    /// These strings must match the literals that SelectedGridFilter is compared against throughout
    /// the class.
    /// </summary>
    public ObservableCollection<string> GridFilterOptions { get; } = new()
    {
        "Show All",
        "Diff from File"
    };

    /// <summary>
    /// The highlight colours and active flags are all computed from this string, so each one is
    /// listed for change notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValueFilterBg))]
    [NotifyPropertyChangedFor(nameof(OriginalFilterBg))]
    [NotifyPropertyChangedFor(nameof(FileFilterBg))]
    [NotifyPropertyChangedFor(nameof(IsOriginalFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsFileFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsGridFilterActive))]
    private string _selectedGridFilter = "Show All";

    [ObservableProperty]
    private ObservableCollection<ParameterTreeNodeViewModel> _gridParameters = new();

    [ObservableProperty]
    private ParameterTreeNodeViewModel? _selectedGridItem;

    public ObservableCollection<string> DroneClassOptions { get; } = new();

    public bool ShowParameterColumns => true;
    public bool IsFirmwareView => false;

    public bool HasSearchText => !string.IsNullOrEmpty(SearchText);

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    public bool ShowParametersLoadingOverlay => false;
    public string DroneId => "N/A";
    public bool IsConnected => false;

    public Func<Task<Stream?>>? OpenFilePickerAsync { get; set; }
    public Func<string, Task<Stream?>>? SaveFilePickerAsync { get; set; }

    public bool IsWriteSelectedEnabled => false;
    public bool ShowWriteActions => false;

    public LogParametersViewModel(Dictionary<string, string> paramDict, ParameterMetadataService? metadataService = null)
    {
        _metadataService = metadataService;

        // Convert string values to floats
        foreach (var kvp in paramDict)
        {
            // Invariant culture makes "0.5" parse the same under every locale. A value that fails
            // to parse, such as "abc", is stored as 0, so no key from the log is dropped.
            if (float.TryParse(kvp.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float val))
            {
                _parameters[kvp.Key] = val;
            }
            else
            {
                _parameters[kvp.Key] = 0f;
            }
        }

        // When any parameter exists, the first build selects the synthetic "All" node, which fills
        // the grid.
        RebuildTree();
    }

    partial void OnSearchTextChanged(string value)
    {
        RebuildTree();
    }

    /// <summary>
    /// Selecting a node expands it and refills the grid with that node's leaf parameters. A null
    /// selection leaves the grid empty.
    /// </summary>
    partial void OnSelectedNodeChanged(ParameterTreeNodeViewModel? value)
    {
        if (value != null)
        {
            value.IsExpanded = true;
        }
        UpdateGridParameters(value);
    }

    partial void OnGridSearchTextChanged(string value)
    {
        UpdateGridParameters(SelectedNode);
    }

    partial void OnSelectedGridFilterChanged(string value)
    {
        UpdateGridParameters(SelectedNode);
    }

    [RelayCommand]
    private async Task SaveToFileAsync()
    {
        // Without a picker delegate from the host, saving does nothing.
        if (SaveFilePickerAsync == null) return;
        try
        {
            string droneName = "Unknown";
            if (_parameters.TryGetValue("R_DRONE_CLASS", out var droneClass))
            {
                // Math.Round uses banker's rounding, so 1.4 gives 1 (ED1), 1.5 and 2.5 both give 2
                // (AG1), and any other result leaves "Unknown".
                int val = (int)Math.Round(droneClass);
                if (val == 1) droneName = "ED1";
                else if (val == 2) droneName = "AG1";
            }

            // The suggested name is the drone name, the local date as year, month and day digits,
            // and a fixed suffix.
            string suggestedFileName = $"{droneName}_{DateTime.Now:yyyyMMdd}_log.param";

            // A null stream writes nothing and leaves StatusText unchanged.
            var stream = await SaveFilePickerAsync(suggestedFileName);
            if (stream != null)
            {
                var fileService = new FileService();
                fileService.SaveParameters(stream, _parameters, _metadataService);
                StatusText = "Log parameters saved successfully.";
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the picker or FileService are reported in the status text and not
            // rethrown.
            StatusText = "Save failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadFromFileAsync()
    {
        if (OpenFilePickerAsync == null) return;

        try
        {
            var stream = await OpenFilePickerAsync();
            if (stream != null)
            {
                var fileService = new FileService();
                var loaded = fileService.LoadParameters(stream, _metadataService);
                // The values are kept so that RebuildTree can copy them onto the new nodes after a
                // later search.
                _fileValues = loaded;
                
                // Update the ParameterTree by setting FileValue
                SetFileValues(ParameterTree, loaded);
                
                // Update the grid
                UpdateGridParameters(SelectedNode);

                // A file with no parameters still clears every node's file value through
                // SetFileValues, but it leaves the diff flag false.
                HasFileValues = loaded.Count > 0;
                StatusText = $"Loaded {loaded.Count} parameters from file for comparison.";
            }
        }
        catch (Exception ex)
        {
            StatusText = "Load failed: " + ex.Message;
        }
    }

    public IRelayCommand? FetchParametersCommand => null;

    public IRelayCommand? ApplyAllFileValuesCommand => null;

    public IAsyncRelayCommand? ResetDefaultsCommand => null;

    public IRelayCommand? WriteSelectedParameterCommand => null;

    public IAsyncRelayCommand? WriteAllModifiedCommand => null;

    public bool IsResetDefaultsEnabled => false;

    public bool HasGridSearchText => !string.IsNullOrEmpty(GridSearchText);

    [RelayCommand]
    private void ClearGridSearch() => GridSearchText = string.Empty;

    /// <summary>
    /// The colours are ARGB hex strings with a half-transparent alpha byte.
    /// </summary>
    public string ValueFilterBg => SelectedGridFilter == "Show All" ? "#5500FFC2" : "Transparent";
    public string OriginalFilterBg => "Transparent";
    public string FileFilterBg => SelectedGridFilter == "Diff from File" ? "#5538BDF8" : "Transparent";

    public bool IsOriginalFilterActive => false;
    public bool IsFileFilterActive => SelectedGridFilter == "Diff from File";
    public bool IsGridFilterActive => SelectedGridFilter != "Show All";

    [RelayCommand]
    private void ShowAllFilter() => SelectedGridFilter = "Show All";

    [RelayCommand]
    private void ToggleOriginalFilter()
    {
        // No-op for log view
    }

    [RelayCommand]
    private void ToggleFileFilter()
    {
        // This toggles between the two real filters, so pressing it twice returns to "Show All".
        SelectedGridFilter = SelectedGridFilter == "Diff from File" ? "Show All" : "Diff from File";
    }

    private void RebuildTree()
    {
        // The trimmed text is matched as a case-insensitive substring of each parameter name.
        // Empty text keeps every parameter.
        string search = SearchText.Trim();
        
        var filteredParams = _parameters
            .Where(kvp => string.IsNullOrEmpty(search) || kvp.Key.Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var rootNodes = TreeBuilder.BuildTree(filteredParams);
        var newTree = new ObservableCollection<ParameterTreeNodeViewModel>();

        if (rootNodes.Count > 0)
        {
            // The synthetic "All" node is added first, only when something survived the search.
            // UpdateGridParameters recognises it by the full path "All".
            newTree.Add(new ParameterTreeNodeViewModel("All", "All", false, 0));
        }

        // This set is never filled, so every rebuilt node starts collapsed and only selection
        // expands nodes.
        var expanded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in rootNodes)
        {
            newTree.Add(ConvertToViewModel(root, expanded));
        }

        // Replacing the collection creates new nodes, so file values loaded earlier are written
        // onto them again.
        ParameterTree = newTree;
        // This must run after the assignment, because the new nodes carry no file values until
        // this copy is made.
        if (_fileValues != null)
            SetFileValues(ParameterTree, _fileValues);

        // The selection is matched again by full path, case-insensitively, so it survives a search
        // that keeps it. The assignment fires OnSelectedNodeChanged and refreshes the grid. If the
        // path is gone, SelectedNode keeps its old object.
        if (SelectedNode != null)
        {
            var foundNode = FindNodeByFullPath(ParameterTree, SelectedNode.FullPath);
            if (foundNode != null)
            {
                SelectedNode = foundNode;
            }
        }
        else if (newTree.Count > 0)
        {
            SelectedNode = newTree[0];
        }
    }

    /// <summary>
    /// Converts one builder node and, recursively, all of its children into view-model nodes,
    /// adding metadata to parameter nodes.
    /// </summary>
    private ParameterTreeNodeViewModel ConvertToViewModel(TreeBuilder.TempNode tempNode, HashSet<string> expanded)
    {
        var vm = new ParameterTreeNodeViewModel(tempNode.Name, tempNode.FullPath, tempNode.IsParameter, tempNode.Value)
        {
            IsExpanded = expanded.Contains(tempNode.FullPath)
        };

        // Populate metadata if available
        if (tempNode.IsParameter && _metadataService != null)
        {
            var meta = _metadataService.GetMetadata(tempNode.FullPath);
            if (meta != null)
            {
                vm.DefaultVal = meta.Default;
                vm.Units = meta.Units;
                vm.SetRange(meta.RangeMin, meta.RangeMax);
                vm.Description = meta.Description;

                // Enumerated options take precedence over bitmask bits when a parameter has both.
                if (meta.Options.Count > 0)
                {
                    vm.OptionsText = string.Join(", ", meta.Options.Select(o => $"{o.Key}:{o.Value}"));
                    // OptionsText keeps the metadata order, while the Options list is sorted by
                    // key.
                    vm.Options = meta.Options.OrderBy(o => o.Key).Select(o => new ParameterOption(o.Key, $"{o.Key}: {o.Value}")).ToList();
                }
                else if (meta.Bitmask.Count > 0)
                {
                    vm.OptionsText = string.Join(", ", meta.Bitmask.Select(b => $"Bit {b.Key}:{b.Value}"));
                    
                    // Create options list representing 0 and each bit value
                    var fallbackOptions = new List<ParameterOption>();
                    // The zero entry lets a value with no bits set match an option.
                    fallbackOptions.Add(new ParameterOption(0, "0: None"));
                    foreach (var b in meta.Bitmask.OrderBy(x => x.Key))
                    {
                        // Each bit index becomes its single-bit value, for example bit 3 gives 8.
                        float val = 1 << b.Key;
                        fallbackOptions.Add(new ParameterOption(val, $"Bit {b.Key}: {b.Value}"));
                    }
                    vm.IsBitmask = true;
                    vm.Options = fallbackOptions;
                    vm.UpdateBitmaskCheckmarks();
                }
            }
        }

        foreach (var child in tempNode.Children)
        {
            vm.Children.Add(ConvertToViewModel(child, expanded));
        }

        return vm;
    }

    /// <summary>
    /// Rebuilds the grid list by collecting leaves under the node, then applying the diff filter,
    /// then the grid search. A null node gives an empty grid.
    /// </summary>
    private void UpdateGridParameters(ParameterTreeNodeViewModel? node)
    {
        var list = new List<ParameterTreeNodeViewModel>();
        if (node != null)
        {
            if (node.FullPath == "All")
            {
                // For "All", every top-level node except the synthetic one is walked, so the grid
                // covers the whole filtered tree.
                foreach (var child in ParameterTree)
                {
                    if (child.FullPath != "All")
                        CollectAllLeafParameters(child, list);
                }
            }
            else
            {
                CollectAllLeafParameters(node, list);
            }
        }

        // Filter by dropdown selection
        if (SelectedGridFilter == "Diff from File")
        {
            // Only nodes whose IsFileValueDifferent is true remain in the grid.
            list = list.Where(p => p.IsFileValueDifferent).ToList();
        }

        // Filter by standalone grid search text
        string filter = GridSearchText.Trim();
        if (!string.IsNullOrEmpty(filter))
        {
            // Grid search is a case-insensitive substring match on the full path, applied after
            // the diff filter.
            list = list.Where(p => p.FullPath.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // A new collection is assigned so that the property change notifies the bound grid.
        GridParameters = new ObservableCollection<ParameterTreeNodeViewModel>(list);
    }

    /// <summary>
    /// Walks the whole tree. Parameter nodes missing from the file get null, so values left from an
    /// earlier file are cleared.
    /// </summary>
    private void SetFileValues(IEnumerable<ParameterTreeNodeViewModel> nodes, Dictionary<string, float> loadedParams)
    {
        foreach (var node in nodes)
        {
            if (node.IsParameter)
            {
                if (loadedParams.TryGetValue(node.FullPath, out var fileVal))
                {
                    node.FileValue = fileVal;
                }
                else
                {
                    node.FileValue = null;
                }
            }
            if (node.Children.Count > 0)
            {
                SetFileValues(node.Children, loadedParams);
            }
        }
    }

    /// <summary>
    /// This is a pre-order walk. A parameter node is added and its children are still visited, so
    /// nested parameters are also collected.
    /// </summary>
    private void CollectAllLeafParameters(ParameterTreeNodeViewModel node, List<ParameterTreeNodeViewModel> list)
    {
        if (node.IsParameter)
        {
            list.Add(node);
        }

        foreach (var child in node.Children)
            CollectAllLeafParameters(child, list);
    }

    /// <summary>
    /// A depth-first search with case-insensitive comparison, where the first match in tree order
    /// wins. It returns null when no node has the path.
    /// </summary>
    private ParameterTreeNodeViewModel? FindNodeByFullPath(IEnumerable<ParameterTreeNodeViewModel> nodes, string path)
    {
        foreach (var node in nodes)
        {
            if (node.FullPath.Equals(path, StringComparison.OrdinalIgnoreCase)) return node;
            var found = FindNodeByFullPath(node.Children, path);
            if (found != null) return found;
        }
        return null;
    }

    // -- Drone Configuration Bindings --
    public ObservableCollection<string> FcOptions { get; } = new();

    /// <summary>
    /// The drone configuration flags are fixed for a log view. The settable members below only hold
    /// what is assigned to them and raise no change notification.
    /// </summary>
    public bool HasDroneIdParam { get; } = false;

    public string? SelectedDroneClass { get; set; }

    public bool IsDroneClassRockFc { get; } = false;

    public string? SelectedFc { get; set; }

    public bool IsMovingBaseRtkEnabled { get; } = false;

    public bool IsMovingBaseRtkSelected { get; set; }

    /// <summary>
    /// These offsets are stored but not read anywhere in this class.
    /// </summary>
    public float BaseOffsetX { get; set; } = 0;
    public float BaseOffsetY { get; set; } = 0;
    public float BaseOffsetZ { get; set; } = 0;
    public float RoverOffsetX { get; set; } = 0;
    public float RoverOffsetY { get; set; } = 0;
    public float RoverOffsetZ { get; set; } = 0;

    // Canvas visual coordinates bindings
    public double BaseCanvasX => 0;
    /// <summary>
    /// The canvas positions are fixed at zero because a log view has no offsets to draw.
    /// </summary>
    public double BaseCanvasY => 0;
    public double RoverCanvasX => 0;
    public double RoverCanvasY => 0;
    public double BaseSideCanvasX => 0;
    public double BaseSideCanvasY => 0;
    public double RoverSideCanvasX => 0;
    public double RoverSideCanvasY => 0;
}
