namespace GcsX.Views;

using Avalonia.Controls;
using Avalonia.VisualTree;
using System.Reflection;

/// <summary>
/// Manages column widths, AI panel layout and scroll synchronization
/// for MainWindow. Takes a control-finder delegate so it
/// never holds a direct reference to the window itself.
/// </summary>
internal sealed class LayoutController {
	private readonly Func<string, Control?> _controlFinder;
	private GcsX.ViewModels.MainViewModel? _viewModel;

	private double _expandedColumn6Width = 320;

	public LayoutController(Func<string, Control?> controlFinder) {
		_controlFinder = controlFinder;
	}

	// ===== ViewModel setter (subscribes / unsubscribes events) =====
	public GcsX.ViewModels.MainViewModel? ViewModel {
		get => _viewModel;
		set {
			// Unsubscribe from the old view model first so a replaced view model cannot keep
			// driving this controller's scroll or layout handlers.
			if (_viewModel != null) {
				// AiAgent is checked at subscribe time only; if the view model later swaps its
				// AiAgent, this handler stays on the old instance.
				if (_viewModel.AiAgent != null)
					_viewModel.AiAgent.PropertyChanged -= OnAiAgentPropertyChanged;
				_viewModel.RequestScrollToPercent -= OnRequestScrollToPercent;
				_viewModel.QueryScrollPercent = null;
			}
			_viewModel = value;
			if (_viewModel != null) {
				if (_viewModel.AiAgent != null)
					_viewModel.AiAgent.PropertyChanged += OnAiAgentPropertyChanged;
				_viewModel.RequestScrollToPercent += OnRequestScrollToPercent;
				// The view model pulls the current scroll fraction through this delegate instead
				// of holding a reference to the tree.
				_viewModel.QueryScrollPercent = () => TreeScrollPercent;
				// Applies the new view model's panel state at once, since no PropertyChanged will
				// fire for a value that is already set.
				UpdateAiPanelLayout();
			}
		}
	}

	// Redirects a scroll-percent request from the ViewModel back through the TreeScrollPercent setter
	private void OnRequestScrollToPercent(double percent) {
		TreeScrollPercent = percent;
	}

	// ===== COLUMN WIDTHS =====

	/// <summary>Gets/sets the width of column 0 (Parameters Tree).</summary>
	public double Column0Width {
		get {
			if (_viewModel != null) return _viewModel.LeftPanelWidth;
			// Standalone: read from the XAML grid
			if (_controlFinder("MainGrid") is not Grid g) return 280;
			return g.ColumnDefinitions[0].Width.Value;
		}
		set {
			if (_viewModel != null) {
				_viewModel.LeftPanelWidth = value;
				return;
			}
			// Standalone: write directly to the XAML grid
			if (_controlFinder("MainGrid") is Grid g)
				g.ColumnDefinitions[0].Width = new GridLength(value);
		}
	}

	/// <summary>Gets/sets the width of column 2 (Field Data Grid).</summary>
	public double Column2Width {
		get {
			// A Star or Auto middle width has no pixel value to persist, so 320 is reported
			// instead.
			if (_viewModel != null) return _viewModel.MiddleColumnWidth.IsAbsolute ? _viewModel.MiddleColumnWidth.Value : 320;
			// Standalone: read from the XAML grid
			if (_controlFinder("MainGrid") is not Grid g) return 320;
			return g.ColumnDefinitions[2].Width.Value;
		}
		set {
			if (_viewModel != null) {
				_viewModel.MiddleColumnWidth = new GridLength(value);
				return;
			}
			// Standalone: write directly to the XAML grid
			if (_controlFinder("MainGrid") is Grid g)
				g.ColumnDefinitions[2].Width = new GridLength(value);
		}
	}

	/// <summary>Gets/sets the width of column 6 (AI Assistant Panel).</summary>
	public double Column6Width {
		// The getter falls back to _expandedColumn6Width whenever the grid has no seventh column,
		// the panel is collapsed, or the width is Star/Auto, so a saved layout never records the
		// 24 px strip.
		get {
			// Read the current visible width of the AI panel column
			if (_controlFinder("MainGrid") is Grid g && g.ColumnDefinitions.Count > 6) {
				var w = g.ColumnDefinitions[6].Width;
				if (_viewModel?.AiAgent != null && !_viewModel.AiAgent.IsAiPanelExpanded) {
					// When collapsed, return the last expanded width for initialization
					return _expandedColumn6Width;
				}
				return w.IsAbsolute ? w.Value : _expandedColumn6Width;
			}
			return _expandedColumn6Width;
		}
		set {
			if (_controlFinder("MainGrid") is Grid g && g.ColumnDefinitions.Count > 6) {
				// Only widths of at least 250 are remembered, matching the expanded MinWidth; a
				// smaller value is still applied below but will not be restored on the next
				// expand.
				if (value >= 250) _expandedColumn6Width = value;
				// Apply the requested width only when the panel is expanded;
				// while collapsed the column stays a narrow strip.
				if (_viewModel?.AiAgent != null) {
					if (_viewModel.AiAgent.IsAiPanelExpanded)
						g.ColumnDefinitions[6].Width = new GridLength(value);
					else
						g.ColumnDefinitions[6].Width = new GridLength(24);
				} else {
					g.ColumnDefinitions[6].Width = new GridLength(value);
				}
			}
		}
	}

	/// <summary>Gets/sets the DataGrid column widths.</summary>
	public double[] DataGridColumnWidths {
		get {
			if (_controlFinder("ParamsDataGrid") is not DataGrid dg) return [];
			var widths = new double[dg.Columns.Count];
			for (int i = 0; i < dg.Columns.Count; i++) {
				widths[i] = dg.Columns[i].ActualWidth;
			}
			return widths;
		}
		set {
			// Null or empty input leaves existing widths untouched; zero or negative entries are
			// skipped so a column that was never measured keeps its current width.
			if (value == null || value.Length == 0) return;
			if (_controlFinder("ParamsDataGrid") is not DataGrid dg) return;
			// Only the overlap is applied, so a saved array longer or shorter than the current
			// column set does not throw.
			for (int i = 0; i < Math.Min(dg.Columns.Count, value.Length); i++) {
				if (value[i] > 0)
					dg.Columns[i].Width = new DataGridLength(value[i]);
			}
		}
	}

	// ===== SCROLL PERCENT =====

	/// <summary>Gets/sets the vertical scroll position of the parameter tree as a 0.0–1.0 fraction.</summary>
	public double TreeScrollPercent {
		get {
			var scrollViewer = GetTreeViewScrollViewer();
			if (scrollViewer != null && scrollViewer.Extent.Height > 0) {
				// Example: offset 300 over an extent of 1200 gives 0.25; an empty or unmeasured
				// tree yields 0.
				return scrollViewer.Offset.Y / scrollViewer.Extent.Height;
			}
			return 0;
		}
		set {
			var scrollViewer = GetTreeViewScrollViewer();
			// Before layout the extent is 0, so a restore requested then is silently ignored.
			if (scrollViewer != null && scrollViewer.Extent.Height > 0) {
				scrollViewer.Offset = new Avalonia.Vector(
					scrollViewer.Offset.X,
					value * scrollViewer.Extent.Height);
			}
		}
	}

	// Returns the ScrollViewer that lives inside ParameterTreeView's visual tree
	private ScrollViewer? GetTreeViewScrollViewer() {
		if (_controlFinder("ParameterTreeView") is not TreeView tv) return null;
		// Takes the first ScrollViewer found in the TreeView's visual tree, which exists only
		// after the template is applied.
		return tv.FindDescendantOfType<ScrollViewer>();
	}

	// ===== COLUMN LAYOUT UPDATES =====

	/// <summary>Applies the current AI panel expanded/collapsed state to the MainGrid layout.</summary>
	public void UpdateAiPanelLayout() {
		if (_controlFinder("MainGrid") is not Grid g || g.ColumnDefinitions.Count <= 6) return;
		var dataColumn6 = g.ColumnDefinitions[6];

		// Apply expanded/collapsed column width directly to the grid column
			if (_viewModel?.AiAgent != null) {
			if (_viewModel.AiAgent.IsAiPanelExpanded) {
				// Enforce the minimum width of the expanded panel
				dataColumn6.MinWidth = 250;
				// Restore the last expanded width
				dataColumn6.Width = new GridLength(_expandedColumn6Width);
			} else {
				// Capture the current user-expanded width before collapsing so it can be restored on expand
				if (dataColumn6.Width.IsAbsolute && dataColumn6.Width.Value >= 250)
					_expandedColumn6Width = dataColumn6.Width.Value;
				// Reset MinWidth to zero before collapsing so the 24 px strip is not clamped by the minimum
				dataColumn6.MinWidth = 0;
				dataColumn6.Width = new GridLength(24);	// small column when collapsed
			}
		}
	}

	// Reacts to AI agent PropertyChanged — only layout-affecting properties trigger a refresh
	private void OnAiAgentPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
		if (e.PropertyName == nameof(GcsX.ViewModels.AiAgentViewModel.IsAiPanelExpanded))
			UpdateAiPanelLayout();
	}

	// ===== HELPER: Get owning column via reflection =====

	/// <summary>
	/// Alternative method to get the owning column using reflection.
	/// </summary>
	public DataGridColumn? GetOwningColumn(DataGridColumnHeader header) {
		// Looks the property up by name, including non-public members; returns null if no such
		// property exists.
		var prop = typeof(DataGridColumnHeader).GetProperty("OwningColumn",
			BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
		return prop?.GetValue(header) as DataGridColumn;
	}
}
