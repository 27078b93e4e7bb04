/*
 * Code-behind for the log downloader window that lets a LogDownloaderViewModel request folder and
 * file pickers and overwrite and erase confirmations without referencing the view itself. When a
 * view model becomes the DataContext, the window assigns its own dialog methods to the view
 * model's callback properties. On opening, the window restores its saved size, position and
 * maximized state from AppConfigStore and starts a log list request. On closing, it saves the
 * layout first and then calls the view model's Cleanup. Double-tapping a grid row hands the
 * selected log item to the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using GcsX.Models;
using GcsX.Services;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class LogDownloaderWindow : Window
{
    public LogDownloaderWindow()
    {
        InitializeComponent();
        // The callbacks are attached each time the DataContext changes to a
        // LogDownloaderViewModel; any other DataContext type leaves the previous assignments in
        // place.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is LogDownloaderViewModel vm)
        {
            vm.RequestFolderPickerAsync = ShowFolderPickerAsync;
            vm.RequestOpenFilePickerAsync = ShowOpenFilePickerAsync;
            vm.RequestOverwriteConfirmationAsync = ShowOverwriteConfirmationAsync;
            vm.RequestEraseConfirmationAsync = message => DialogController.ShowConfirmAsync(this, "로그 전체 삭제", message, "삭제");
        }
    }

    /// <summary>
    /// Builds a modal four-choice dialog in code and returns the choice. Each button writes the
    /// captured result and closes the window. Closing the dialog any other way, such as from the
    /// title bar, keeps the initial Skip.
    /// </summary>
    private async Task<OverwriteResult> ShowOverwriteConfirmationAsync(string fileName)
    {
        var result = OverwriteResult.Skip;
        var dialog = new Window
        {
            Title = "Overwrite Confirmation",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brush.Parse("#1E1E22"),
            CanResize = false,
            ShowInTaskbar = false
        };

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 8
        };

        Button Btn(string text, string fg, OverwriteResult value) => new()
        {
            Content = text,
            MinWidth = 90,
            Height = 30,
            FontSize = 11,
            Foreground = Avalonia.Media.Brush.Parse(fg),
            Background = Avalonia.Media.Brush.Parse("#2A2A30"),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        var b1 = Btn("Overwrite", "#FFB454", OverwriteResult.Overwrite);
        var b2 = Btn("Overwrite All", "#FF7A54", OverwriteResult.OverwriteAll);
        var b3 = Btn("Skip", "#8E8E9F", OverwriteResult.Skip);
        var b4 = Btn("Skip All", "#8E8E9F", OverwriteResult.SkipAll);

        b1.Click += (_, _) => { result = OverwriteResult.Overwrite; dialog.Close(); };
        b2.Click += (_, _) => { result = OverwriteResult.OverwriteAll; dialog.Close(); };
        b3.Click += (_, _) => { result = OverwriteResult.Skip; dialog.Close(); };
        b4.Click += (_, _) => { result = OverwriteResult.SkipAll; dialog.Close(); };

        buttons.Children.Add(b1);
        buttons.Children.Add(b2);
        buttons.Children.Add(b3);
        buttons.Children.Add(b4);

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock
                {
                    Text = $"'{fileName}' already exists.\nDo you want to overwrite it?",
                    Foreground = Avalonia.Media.Brush.Parse("#E1E1E6"),
                    FontSize = 13,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                },
                buttons
            }
        };

        // The await completes only after the dialog closes, so result already holds the clicked
        // choice when it is returned.
        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Returns the local path of the single chosen folder, or null when there is no top level or
    /// the picker returns no folder.
    /// </summary>
    private async Task<string?> ShowFolderPickerAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel != null)
        {
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Folder to Save Log Files",
                AllowMultiple = false
            });

            if (folders.Count > 0)
            {
                return folders[0].Path.LocalPath;
            }
        }
        return null;
    }

    /// <summary>
    /// Same flow as the folder picker, but only *.bin and *.log files are offered.
    /// </summary>
    private async Task<string?> ShowOpenFilePickerAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel != null)
        {
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select DataFlash Log File",
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new FilePickerFileType("DataFlash Log Files (*.bin, *.log)")
                    {
                        Patterns = new[] { "*.bin", "*.log" }
                    }
                }
            });

            if (files.Count > 0)
            {
                return files[0].Path.LocalPath;
            }
        }
        return null;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        LoadLayoutSettings();

        var consoleTextBox = this.FindControl<TextBox>("ConsoleTextBox");
        if (consoleTextBox != null)
        {
            // Moves the caret to the end whenever the text changes (for example, 120 characters
            // gives caret 120), so newly appended console output stays in view.
            consoleTextBox.PropertyChanged += (s, ev) =>
            {
                if (ev.Property == TextBox.TextProperty)
                {
                    consoleTextBox.CaretIndex = consoleTextBox.Text?.Length ?? 0;
                }
            };
        }

        if (DataContext is LogDownloaderViewModel vm)
        {
            // The returned task is not awaited, so the window finishes opening while the list
            // request runs.
            vm.RequestLogListCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Layout is saved before Cleanup, and the base handler runs last.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        SaveLayoutSettings();
        if (DataContext is LogDownloaderViewModel vm)
        {
            vm.Cleanup();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Any failure while reading config is swallowed, leaving the window at its default layout.
    /// Saved sizes apply only above the thresholds, so a stored width of 400 or less is ignored.
    /// </summary>
    private void LoadLayoutSettings()
    {
        try
        {
            var config = AppConfigStore.ReadOrDefault();
            if (config.LogDownloaderWidth > 400)
            {
                Width = config.LogDownloaderWidth;
            }
            if (config.LogDownloaderHeight > 300)
            {
                Height = config.LogDownloaderHeight;
            }
            // The visibility check uses the possibly restored Width and Height. Only when it
            // passes does the startup location switch to Manual, so the explicit Position takes
            // effect.
            if (config.LogDownloaderX >= 0 && config.LogDownloaderY >= 0 && IsWindowPositionValid((int)config.LogDownloaderX, (int)config.LogDownloaderY, (int)Width, (int)Height))
            {
                Position = new PixelPoint((int)config.LogDownloaderX, (int)config.LogDownloaderY);
                WindowStartupLocation = WindowStartupLocation.Manual;
            }
            if (Enum.TryParse<WindowState>(config.LogDownloaderWindowState, out var ws) && ws == WindowState.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The state is always saved, but bounds are saved only in the Normal state, so the maximized
    /// size never replaces the last normal size and position.
    /// </summary>
    private void SaveLayoutSettings()
    {
        AppConfigStore.Update(config =>
        {
            config.LogDownloaderWindowState = WindowState.ToString();
            if (WindowState == WindowState.Normal)
            {
                config.LogDownloaderWidth = Width;
                config.LogDownloaderHeight = Height;
                config.LogDownloaderX = Position.X;
                config.LogDownloaderY = Position.Y;
            }
        });
    }

    /// <summary>
    /// A position counts as valid when it overlaps some screen's working area by more than 100
    /// pixels horizontally and 50 vertically. For example, an 800-wide window at x=1850 on a
    /// 1920-wide screen overlaps by only 70 pixels and is rejected.
    /// </summary>
    private bool IsWindowPositionValid(int x, int y, int width, int height)
    {
        var rect = new PixelRect(x, y, width, height);
        if (Screens.All == null) return false;

        foreach (var screen in Screens.All)
        {
            var intersect = Intersect(screen.WorkingArea, rect);
            if (intersect.Width > 100 && intersect.Height > 50)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rectangles that merely touch (right equal to left) have no overlap and produce an empty
    /// rect, which always fails the size test above.
    /// </summary>
    private PixelRect Intersect(PixelRect r1, PixelRect r2)
    {
        var left = Math.Max(r1.X, r2.X);
        var top = Math.Max(r1.Y, r2.Y);
        var right = Math.Min(r1.X + r1.Width, r2.X + r2.Width);
        var bottom = Math.Min(r1.Y + r1.Height, r2.Y + r2.Height);

        if (right > left && bottom > top)
        {
            return new PixelRect(left, top, right - left, bottom - top);
        }
        return new PixelRect(0, 0, 0, 0);
    }

    /// <summary>
    /// This async void handler swallows exceptions so that failures in the view model do not escape
    /// the event. It acts only when the selected row is a LogFileItemViewModel.
    /// </summary>
    private async void OnLogGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            if (sender is DataGrid grid && grid.SelectedItem is LogFileItemViewModel item)
            {
                if (DataContext is LogDownloaderViewModel vm)
                {
                    await vm.DoubleClickedLogFileAsync(item);
                }
            }
        }
        catch (Exception) { }
    }
}
