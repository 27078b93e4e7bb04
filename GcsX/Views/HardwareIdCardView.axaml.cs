/*
 * Keeps the hardware ID grid's column widths in the main view model's config. When the data
 * context becomes a card view model, saved widths are applied to the grid; each pointer release on
 * the grid stores the current widths and saves the config.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using System.Linq;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class HardwareIdCardView : UserControl
{
    private HardwareIdCardViewModel? _viewModel;

    public HardwareIdCardView()
    {
        InitializeComponent();
        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Any other data context type sets this to null, so later saves are skipped.
        _viewModel = DataContext as HardwareIdCardViewModel;
        if (_viewModel != null)
        {
            RestoreColumnWidths();
        }
    }

    private void OnGridPointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        SaveColumnWidths();
    }

    private void RestoreColumnWidths()
    {
        if (_viewModel == null) return;
        var grid = this.FindControl<DataGrid>("HardwareIdGrid");
        if (grid == null) return;
        var saved = _viewModel.MainViewModel.HardwareIdGridColumnWidths;
        // Widths are applied by position, so a count mismatch (3 saved, 4 columns) restores
        // nothing.
        if (saved == null || saved.Count != grid.Columns.Count) return;
        for (int i = 0; i < grid.Columns.Count; i++)
        {
            grid.Columns[i].Width = new DataGridLength(saved[i]);
        }
    }

    private void SaveColumnWidths()
    {
        if (_viewModel == null) return;
        var grid = this.FindControl<DataGrid>("HardwareIdGrid");
        if (grid == null) return;
        // Rendered widths, including star or auto columns, are saved and later restored as fixed
        // pixel widths.
        var meow = grid.Columns.Select(c => c.ActualWidth).ToList();
        _viewModel.MainViewModel.HardwareIdGridColumnWidths = meow;
        _viewModel.MainViewModel.SaveAppConfig();
    }
}
