/*
 * Restores the window's saved size, position, maximized state and splitter sizes from the app
 * config when it opens, and writes them back when it closes. On close it also clears the main view
 * model's link to this analysis and disposes the view model. Pointer handlers pass legend clicks
 * to the view model to toggle series selection, and flip the expansion of message group nodes.
 * Capture handlers render either the control named LogChart or the whole window to a bitmap at the
 * screen's scaling. The bitmap then goes to the clipboard, or is saved as a PNG through a save
 * dialog that opens in the last folder used, which is kept in the config.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using GcsX.Models;
using GcsX.Services;
namespace GcsX.Views
{
    public partial class LogAnalysisWindow : Window
    {
        public LogAnalysisWindow()
        {
            InitializeComponent();
        }
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // Layout is applied after the base open handling, each time the window opens.
            LoadLayoutSettings();
        }
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Settings are written before the base call, and e.Cancel is not checked, so they are
            // saved even if the close is then cancelled.
            SaveLayoutSettings();
            base.OnClosing(e);
        }
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The main view model's reference is cleared before disposal, so it never holds an
            // analysis that has already been disposed. Any other disposable data context is simply
            // disposed.
            if (DataContext is ViewModels.LogAnalysisViewModel vm)
            {
                if (vm.Main != null)
                {
                    vm.Main.ActiveLogAnalysis = null;
                }
                vm.Dispose();
            }
            else if (DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
        // Helper method to load layout settings
        private void LoadLayoutSettings()
        {
            // Any exception while reading or applying the config is swallowed, and the values from
            // the XAML stay in effect.
            try

            {
                GcsX.Models.AppConfig config = GcsX.Services.AppConfigStore.ReadOrDefault();
                // The 400 and 300 floors treat zero, unset or tiny saved sizes as absent. For
                // example, a stored width of 0 keeps the designed width.
                if (config.LogAnalysisWidth > 400)
                {
                    Width = config.LogAnalysisWidth;
                }
                if (config.LogAnalysisHeight > 300)
                {
                    Height = config.LogAnalysisHeight;
                }
                // Negative coordinates are rejected outright, so a position on a monitor left of
                // or above the origin is never restored. The on-screen check uses the Width and
                // Height that were just restored.
                if (config.LogAnalysisX >= 0 && config.LogAnalysisY >= 0 )
                {
                    if ( IsWindowPositionValid((int)config.LogAnalysisX, (int)config.LogAnalysisY, (int)Width, (int)Height))
                    {
                        Position = new Avalonia.PixelPoint((int)config.LogAnalysisX, (int)config.LogAnalysisY);
                        // Manual startup location makes the window keep the explicit Position
                        // instead of the startup placement.
                        WindowStartupLocation = WindowStartupLocation.Manual;
                    }
                }
                // Only Maximized is reapplied. A saved Minimized or Normal state, or a string that
                // cannot be parsed, leaves the default state.
                if (Enum.TryParse<WindowState>(config.LogAnalysisWindowState, out WindowState state))
                {
                    if (state == WindowState.Maximized)
                    {
                        WindowState = WindowState.Maximized;
                    }
                }
                var bodyGrid = this.FindControl<Grid>("BodyGrid");
                if (bodyGrid != null && config.LogAnalysisColumnWidth > 50)
                {
                    // The saved number is applied as an absolute pixel width for column 0. Values
                    // of 50 or less count as unset.
                    bodyGrid.ColumnDefinitions[0].Width = new GridLength(config.LogAnalysisColumnWidth);
                }
                var rightGrid = this.FindControl<Grid>("RightGrid");
                if (rightGrid != null && config.LogAnalysisRowHeight0 > 50 && config.LogAnalysisRowHeight2 > 50)
                {
                    // Rows 0 and 2 are restored as star weights, so they set proportions, not
                    // pixels. For example, 300 and 150 give row 0 twice the share of row 2. Both
                    // values must exceed 50, or neither is applied.
                    rightGrid.RowDefinitions[0].Height = new GridLength(config.LogAnalysisRowHeight0, GridUnitType.Star);
                    rightGrid.RowDefinitions[2].Height = new GridLength(config.LogAnalysisRowHeight2, GridUnitType.Star);
                }
            }
            catch (Exception)
            {
            }
        }
        // Helper method to save layout settings
        private void SaveLayoutSettings()
        {
            GcsX.Services.AppConfigStore.Update(config =>

            {
                // The state is always saved, but bounds are saved only in Normal state, so closing
                // while maximized keeps the last normal size and position.
                config.LogAnalysisWindowState = WindowState.ToString();
                if (WindowState == WindowState.Normal)
                {
                    config.LogAnalysisWidth = Width;
                    config.LogAnalysisHeight = Height;
                    config.LogAnalysisX = Position.X;
                    config.LogAnalysisY = Position.Y;
                }
                var bodyGrid = this.FindControl<Grid>("BodyGrid");
                if (bodyGrid != null && bodyGrid.ColumnDefinitions.Count > 0)
                {
                    // The raw GridLength value is stored whatever its unit, and LoadLayoutSettings
                    // applies it as pixels.
                    config.LogAnalysisColumnWidth = bodyGrid.ColumnDefinitions[0].Width.Value;
                }
                var rightGrid = this.FindControl<Grid>("RightGrid");
                if (rightGrid != null && rightGrid.RowDefinitions.Count > 2)
                {
                    // The raw row values are stored, and LoadLayoutSettings reapplies them as star
                    // weights.
                    config.LogAnalysisRowHeight0 = rightGrid.RowDefinitions[0].Height.Value;
                    config.LogAnalysisRowHeight2 = rightGrid.RowDefinitions[2].Height.Value;
                }
            });
        }

        // Helper method to check if window position is valid on screen
        private bool IsWindowPositionValid(int x, int y, int width, int height)
        {
            // The position is valid when any screen's working area overlaps the window by more
            // than 100 px wide and 50 px tall. For example, a window at x=1850 on a screen 1920 px
            // wide overlaps only 70 px, so it is rejected.
            var windowRect = new Avalonia.PixelRect(x, y, width, height);
            // With no screen list, the position counts as invalid and the default placement is
            // kept.
            if (Screens.All == null)
            {
                return false;
            }
            foreach (var screen in Screens.All)
            {
                var intersection = Intersect(screen.WorkingArea, windowRect);
                if (intersection.Width > 100 && intersection.Height > 50)
                {
                    return true;
                }
            }
            return false;
        }

        // Helper method to compute intersection of two rectangles
        private Avalonia.PixelRect Intersect(Avalonia.PixelRect r1, Avalonia.PixelRect r2)
        {
            // Takes the larger left and top edges and the smaller right and bottom edges. For
            // example, (0,0,100,100) and (50,50,100,100) give (50,50,50,50). Disjoint rectangles
            // give an empty rectangle at the origin.
            int left = Math.Max(r1.X, r2.X);
            int top = Math.Max(r1.Y, r2.Y);
            int right = Math.Min(r1.X + r1.Width, r2.X + r2.Width);
            int bottom = Math.Min(r1.Y + r1.Height, r2.Y + r2.Height);
            if (right >= left && bottom >= top)
            {
                return new Avalonia.PixelRect(left, top, right - left, bottom - top);
            }
            return new Avalonia.PixelRect(0, 0, 0, 0);
        }
        private void OnLegendItemPressed(object? sender, PointerPressedEventArgs e)
        {
            // The legend item's DataContext is its series. Marking the event handled stops the
            // press from reaching parent controls.
            if (sender is Control control && control.DataContext is ViewModels.ChartSeriesViewModel seriesVm)
            {
                if (DataContext is ViewModels.LogAnalysisViewModel vm)
                {
                    vm.ToggleSeriesSelection(seriesVm);
                    e.Handled = true;
                }
            }
        }
        private void OnGroupNodePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is Control control && control.DataContext is ViewModels.LogMessageGroupViewModel group)
            {
                // Every press flips the group's expansion; there is no separate check for a double
                // click.
                group.IsExpanded = !group.IsExpanded;
                e.Handled = true;
            }
        }
        private async void OnCopyGraphClick(object? sender, RoutedEventArgs e)
        {
            Control? chart = this.FindControl<Control>("LogChart");
            // If the chart is not found, nothing is copied.
            if (chart == null) return;
            await CaptureToClipboardAsync(chart);
        }
        private async void OnCopyWindowClick(object? sender, RoutedEventArgs e)
        {
            await CaptureToClipboardAsync(this);
        }
        private async void OnSaveGraphClick(object? sender, RoutedEventArgs e)
        {
            Control? chart = this.FindControl<Control>("LogChart");
            // If the chart is not found, nothing is saved.
            if (chart == null) return;
            await SaveCaptureToFileAsync(chart, "graph");
        }
        private async void OnSaveWindowClick(object? sender, RoutedEventArgs e)
        {
            await SaveCaptureToFileAsync(this, "window");
        }
        private RenderTargetBitmap? CaptureControl(Control control)
        {
            // Bounds are truncated to whole units. A control with zero size, such as one not yet
            // laid out, returns null, and callers skip it.
            int width = (int)control.Bounds.Width;
            int height = (int)control.Bounds.Height;
            if (width <= 0 || height <= 0) return null;
            double scaling = 1.0;
            var topLevel = GetTopLevel(control);
            if (topLevel != null)
            {
                scaling = topLevel.RenderScaling;
            }
            // Multiplying by RenderScaling gives the bitmap device pixels, and a DPI of 96 ×
            // scaling keeps its logical size. For example, an 800×400 control at scaling 1.5 gives
            // a 1200×600 bitmap at 144 DPI.
            var size = new Avalonia.PixelSize((int)(width * scaling), (int)(height * scaling));
            var bitmap = new RenderTargetBitmap(size, new Avalonia.Vector(96 * scaling, 96 * scaling));
            bitmap.Render(control);
            return bitmap;
        }

        private async Task CaptureToClipboardAsync(Control control)
        {
            try
            {
                await Task.Delay(150); // Wait a bit for any pending UI updates

                // The clipboard comes from this window's top level, even when only the chart is
                // captured.
                var topLevel = GetTopLevel(this);
                if (topLevel == null)
                {
                    return;
                }
                var clipboard = topLevel.Clipboard;
                if (clipboard == null)
                {
                    return;
                }
                var bitmap = CaptureControl(control);
                if (bitmap != null)
                {
                    await clipboard.SetBitmapAsync(bitmap);
                }
            }
            catch (Exception)
            {
            }
        }
        private string GetLastSaveDirectory()
        {
            // May return null or empty; SaveCaptureToFileAsync checks for this before use.
            var config = AppConfigStore.ReadOrDefault();
            return config.LogAnalysisSaveDirectory;
        }

        private void SaveLastSaveDirectory(string path)
        {
            AppConfigStore.Update(config =>
            {
                config.LogAnalysisSaveDirectory = path;
            });
        }
        private async Task SaveCaptureToFileAsync(Control control, string defaultNamePrefix)
        {
            try
            {
                await Task.Delay(150); // Wait a bit for any pending UI updates

                var topLevel = GetTopLevel(this);
                if (topLevel == null) return;
                // The using statement disposes the bitmap after saving and on every early return
                // below.
                using var bitmap = CaptureControl(control);
                if (bitmap == null) return;
                var storageProvider = topLevel.StorageProvider;
                if (storageProvider == null)
                {
                    return;
                }
                var options = new FilePickerSaveOptions
                {
                    Title = "Save Capture Image",
                    DefaultExtension = "png",
                    ShowOverwritePrompt = true,
                    SuggestedFileName = $"{defaultNamePrefix}_{DateTime.Now:yyyyMMdd_HHmmss}.png",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("PNG Image") { Patterns = new[] { "*.png" } }
                    }
                };
                string lastDir = GetLastSaveDirectory();
                // The start folder is used only if the remembered directory still exists. Failures
                // turning it into a folder are ignored, so the dialog opens at its default
                // location.
                if (!string.IsNullOrEmpty(lastDir) && Directory.Exists(lastDir))
                {
                    try
                    {
                        var folder = await storageProvider.TryGetFolderFromPathAsync(new Uri(Path.GetFullPath(lastDir)));
                        if (folder != null)
                        {
                            options.SuggestedStartLocation = folder;
                        }
                    }
                    catch { }
                }
                // A null result means the dialog was cancelled, and nothing is written.
                var file = await storageProvider.SaveFilePickerAsync(options);
                if (file != null)
                {
                    using (var stream = await file.OpenWriteAsync())
                    {
                        // The capture is encoded to the chosen file through the stream, which is
                        // closed before the directory is remembered.
                        bitmap.Save(stream);
                    }
                    try
                    {
                        // The image is already written at this point, so a failure here only
                        // affects the start folder next time.
                        string? dir = Path.GetDirectoryName(file.Path.LocalPath);
                        if (!string.IsNullOrEmpty(dir))
                        {
                            SaveLastSaveDirectory(dir);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
