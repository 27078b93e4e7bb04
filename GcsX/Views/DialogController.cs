/*
 * Connects a MainViewModel's delegate properties to Avalonia windows and storage-provider pickers,
 * and builds the message and confirm dialogs in code. Assigning ViewModel installs every callback.
 * The generic open and save helpers start in the view model's LastDirectory only after a
 * background existence check has marked it valid, otherwise in Documents, and they write the
 * chosen file's folder back to LastDirectory. The validity flag and the checked path are shared
 * between the UI thread and a thread-pool task under _directoryLock. Without a Window from the
 * provider, the window launchers show unowned and non-modal, while the message, confirm and
 * text-input dialogs do not show at all.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GcsX.ViewModels;

namespace GcsX.Views;

/// <summary>
/// Manages file/folder picker dialogs and MainWindow-owned modal dialogs
/// (ShowMessage, ShowConfirm, ShowTextInput).
/// </summary>
internal sealed class DialogController
{
    /// <summary>
    /// Called again on every request, so the owner is resolved at call time rather than captured
    /// once; a null result makes the pickers return null.
    /// </summary>
    private readonly Func<TopLevel?> _topLevelProvider;
    /// <summary>
    /// Guards the two fields below, which the background check writes and GetStartLocationAsync
    /// reads.
    /// </summary>
    private readonly object _directoryLock = new();
    private MainViewModel? _viewModel;
    /// <summary>
    /// Set only by a finished check whose path still matches _checkedLastDirectory, or reset on an
    /// empty path.
    /// </summary>
    private bool _isLastDirectoryValid;
    /// <summary>
    /// Most recent path submitted for checking; a check whose path no longer matches this is
    /// dropped.
    /// </summary>
    private string? _checkedLastDirectory;

    public DialogController(Func<TopLevel?> topLevelProvider)
    {
        _topLevelProvider = topLevelProvider;
    }

    public MainViewModel? ViewModel
    {
        get => _viewModel;
        // A non-null value gets all callbacks installed; the lambdas read the _viewModel field
        // when invoked, not the instance present at setup.
        set
        {
            _viewModel = value;
            if (_viewModel is not null)
                SetupViewModelCallbacks();
        }
    }

    /// <summary>
    /// Updates the cached directory validity check asynchronously.
    /// Called by MainWindow when LastDirectory changes.
    /// </summary>
    public void UpdateLastDirectoryValidation(string? path)
    {
        // An empty or null path clears both fields, so GetStartLocationAsync skips the
        // LastDirectory attempt.
        if (string.IsNullOrEmpty(path))
        {
            lock (_directoryLock)
            {
                _isLastDirectoryValid = false;
                _checkedLastDirectory = null;
            }
            return;
        }

        lock (_directoryLock)
        {
            // A repeat of the same path starts no new check, so the earlier result stands until a
            // different path arrives.
            if (_checkedLastDirectory == path)
                return;
            // Recorded before the check starts, so a later call for another path makes this
            // check's result stale.
            _checkedLastDirectory = path;
        }

        // Directory.Exists can block on slow media, so it runs off the UI thread without being
        // awaited; until it finishes, _isLastDirectoryValid keeps its previous value.
        _ = Task.Run(() =>
        {
            bool exists = false;
            // An exception from the existence test counts as "does not exist".
            try { exists = Directory.Exists(path); } catch { }
            lock (_directoryLock)
            {
                // Example: a check for A is running when B is submitted; A finishes, finds
                // _checkedLastDirectory equal to B, and leaves the flag alone.
                if (_checkedLastDirectory == path)
                    _isLastDirectoryValid = exists;
            }
        });
    }

    private void SetupViewModelCallbacks()
    {
        if (_viewModel is null)
            return;

        // Records the new analysis view model as ActiveLogAnalysis before showing it; with an
        // owner window the returned task completes only when the dialog closes.
        _viewModel.OpenLogAnalysisWindowAsync = async filePath =>
        {
            var vm = new LogAnalysisViewModel(filePath) { Main = _viewModel };
            _viewModel.ActiveLogAnalysis = vm;

            vm.RequestViewParametersAsync = async paramDict =>
            {
                // OpenFilePickerAsync and SaveFilePickerAsync are read when the parameter viewer
                // is requested, after this setup method has assigned them further down.
                var pvm = new LogParametersViewModel(paramDict, _viewModel.MetadataService)
                {
                    OpenFilePickerAsync = _viewModel.OpenFilePickerAsync,
                    SaveFilePickerAsync = _viewModel.SaveFilePickerAsync
                };
                var window = new LogParametersWindow { DataContext = pvm };
                GlobalHotkeys.AttachReboot(window, () => _viewModel);
                // The parameter window is owned by the main top level, not by the log analysis
                // window that requested it.
                var w = _topLevelProvider() as Window;
                if (w is not null) await window.ShowDialog(w); else window.Show();
            };

            var window = new LogAnalysisWindow { DataContext = vm };
            // Lets the view model close its own window without a reference to the view.
            vm.RequestCloseWindow = () => window.Close();
            GlobalHotkeys.AttachReboot(window,() => _viewModel);
            var owner = _topLevelProvider() as Window;
            if (owner is not null) await window.ShowDialog(owner); else window.Show();
        };

        // These two pickers neither use nor update LastDirectory.
        _viewModel.RequestOpenLogFilePickerAsync = PickLogFilePathAsync;
        
        _viewModel.RequestOpenTlogFilePathAsync = PickTlogFilePathAsync;

        _viewModel.OpenMavlinkInspectorWindowAsync = async () =>
        {
            var vm = new MavlinkInspectorViewModel(_viewModel.MavLinkService);
            var win = new MavlinkInspectorWindow { DataContext = vm };
            GlobalHotkeys.AttachReboot(win,() => _viewModel);
            // Show as standalone window (does not block, user can compare two messages in parallel with the main screen)
            var owner = _topLevelProvider() as Window;
            // Show(owner) returns immediately, so this launcher completes as soon as the window
            // opens.
            if (owner is not null) win.Show(owner); else win.Show();
            await Task.CompletedTask;
        };

        _viewModel.OpenLogDownloaderWindowAsync = async () =>
        {
            var downloaderVm = new LogDownloaderViewModel(_viewModel.MavLinkService);
            // Only a non-empty stored directory overrides the downloader's own default.
            if (!string.IsNullOrEmpty(_viewModel.LogDownloadDirectory))
            {
                downloaderVm.DownloadDirectory = _viewModel.LogDownloadDirectory;
            }
            // Keeps the main view model's LogDownloadDirectory in step with every later change
            // made in the downloader.
            downloaderVm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(LogDownloaderViewModel.DownloadDirectory))
                {
                    _viewModel.LogDownloadDirectory = downloaderVm.DownloadDirectory;
                }
            };
            // Passes the delegate installed above, so downloaded logs open through the same
            // analysis flow.
            downloaderVm.OpenLogAnalysisWindowAsync = _viewModel.OpenLogAnalysisWindowAsync;
            downloaderVm.RequestOpenFilePickerAsync = PickLogFilePathAsync;
            var window = new LogDownloaderWindow { DataContext = downloaderVm };
            GlobalHotkeys.AttachReboot(window,() => _viewModel);
            var owner = _topLevelProvider() as Window;
            if (owner is not null) await window.ShowDialog(owner); else window.Show();
        };

        _viewModel.OpenFilePickerAsync = async () =>
        {
            var file = await PickOpenFileAsync("Open Parameter File", new[]
            {
                new FilePickerFileType("Parameter Files (*.param)") { Patterns = new[] { "*.param" } },
                new FilePickerFileType("All Files (*.*)") { Patterns = new[] { "*.*" } }
            });
            // Null when the picker is cancelled or there is no top level; otherwise the caller
            // receives an open read stream.
            return file is null ? null : await file.OpenReadAsync();
        };

        _viewModel.SaveFilePickerAsync = async suggestedName =>
        {
            var file = await PickSaveFileAsync("Save Parameter File", suggestedName, "param",
                new[] { new FilePickerFileType("Parameter Files (*.param)") { Patterns = new[] { "*.param" } } });
            return file is null ? null : await file.OpenWriteAsync();
        };

        // Routes to the instance overload, which returns false when no owner window exists.
        _viewModel.ShowConfirmAsync = async (title, message, confirmLabel) =>
            await ShowConfirmAsync(title, message, confirmLabel);

        _viewModel.ShowTextInputDialogAsync = async (title, prompt) =>
        {
            // Without a Window owner the prompt is never shown and the result is null, the same as
            // a cancelled input.
            var window = _topLevelProvider() as Window;
            if (window is null)
                return null;
            // The dialog starts with empty text, and its result is whatever ShowDialog<string?>
            // returns when it closes.
            var dialog = new TextInputDialog(prompt, string.Empty) { Title = title };
            return await dialog.ShowDialog<string?>(window);
        };
        
        _viewModel.OpenApjPickerAsync = async () =>
        {
            // With fallbackToDocuments false, a missing or unchecked LastDirectory leaves the
            // picker with no suggested start folder.
            var file = await PickOpenFileAsync("Select Firmware (.apj)", new[]
            {
                new FilePickerFileType("ArduPilot Firmware (*.apj)") { Patterns = new[] { "*.apj" } },
                new FilePickerFileType("All Files (*.*)") { Patterns = new[] { "*.*" } }
            }, fallbackToDocuments: false);

            // Returns a filesystem path rather than a stream; null on cancel or when the item has
            // no local path.
            return file?.Path?.LocalPath;
        };
        
        _viewModel.OpenWaypointFilePickerAsync = async () =>
        {
            var file = await PickOpenFileAsync("Open Waypoints File", new[]
            {
                new FilePickerFileType("Waypoint Files (*.waypoints)") { Patterns = new[] { "*.waypoints" } },
                new FilePickerFileType("Text Files (*.txt)") { Patterns = new[] { "*.txt" } },
                new FilePickerFileType("All Files (*.*)") { Patterns = new[] { "*.*" } }
            });
            return file is null ? null : await file.OpenReadAsync();
        };

        _viewModel.SaveWaypointFilePickerAsync = async suggestedName =>
        {
            // The "waypoints" default extension is what the save picker applies when the typed
            // name lacks one.
            var file = await PickSaveFileAsync("Save Waypoints File", suggestedName, "waypoints", new[]
            {
                new FilePickerFileType("Waypoint Files (*.waypoints)") { Patterns = new[] { "*.waypoints" } },
                new FilePickerFileType("Text Files (*.txt)") { Patterns = new[] { "*.txt" } }
            });
            return file is null ? null : await file.OpenWriteAsync();
        };
    }

    /// <summary>
    /// Static filters shared across invocations.
    /// </summary>
    private static readonly FilePickerFileType[] LogFileFilters = new[]
    {
        new FilePickerFileType("DataFlash Log Files (*.bin, *.log)") { Patterns = new[] { "*.bin", "*.log" } },
        new FilePickerFileType("All Files (*.*)") { Patterns = new[] { "*.*" } }
    };
    
    /// <summary>
    /// The first entry combines both log kinds, so the picker opens showing all flight logs
    /// together.
    /// </summary>
    private static readonly FilePickerFileType[] TlogFileFilters = new[]
    {
        new FilePickerFileType("Flight Logs (*.tlog, *.bin, *.log)") { Patterns = new[] { "*.tlog", "*.bin", "*.log" } },
        new FilePickerFileType("Telemetry Logs (*.tlog)") { Patterns = new[] { "*.tlog" } },
        new FilePickerFileType("DataFlash Logs (*.bin, *.log)") { Patterns = new[] { "*.bin", "*.log" } },
        new FilePickerFileType("All Files (*.*)") { Patterns = new[] { "*.*" } }
    };

    private async Task<string?> PickTlogFilePathAsync()
    {
        var topLevel = _topLevelProvider();
        if (topLevel is null)
            return null;

        // This picker ignores LastDirectory and starts in a tlogs folder under Documents when that
        // folder exists.
        IStorageFolder? startLocation = null;
        try
        {
            // Suggest GcsX tlog folder if it exists, otherwise normal logic
            string tlogDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "GcsX", "tlogs");
            if (Directory.Exists(tlogDir))
            {
                startLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(tlogDir);
            }
        }
        catch { }

        var provider = topLevel.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = "Open Flight Log (.tlog / .bin)",
            AllowMultiple = false,
            FileTypeFilter = TlogFileFilters,
            SuggestedStartLocation = startLocation
        };

        var result = await provider.OpenFilePickerAsync(options);
        // Only the first selection is used; an empty result means cancel and yields null.
        return result.Count > 0 ? result[0].Path?.LocalPath : null;
    }

    private async Task<string?> PickLogFilePathAsync()
    {
        var topLevel = _topLevelProvider();
        if (topLevel is null)
            return null;

        var provider = topLevel.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = "Open Log File (.bin or .log)",
            AllowMultiple = false,
            FileTypeFilter = LogFileFilters
        };

        var result = await provider.OpenFilePickerAsync(options);
        return result.Count > 0 ? result[0].Path?.LocalPath : null;
    }

    /// <summary>
    /// Resolves the start folder for a file picker using a short-timeout
    /// race. Filesystems behind slow media (SD cards, network mounts) can
    /// hang TryGetFolderFromPathAsync for seconds; waiting at most 300 ms
    /// keeps the dialog responsive.
    /// </summary>
    private async Task<IStorageFolder?> GetStartLocationAsync(
        TopLevel topLevel, bool fallbackToDocuments)
    {
        // At most 300 ms is spent waiting for the LastDirectory folder before moving on.
        const int GetFolderTimeoutMs = 300;
        IStorageFolder? startLocation = null;
        bool isValid;
        lock (_directoryLock)
            isValid = _isLastDirectoryValid;

        // The flag refers to the last checked path, which MainWindow keeps in step with
        // LastDirectory through UpdateLastDirectoryValidation.
        if (isValid && !string.IsNullOrEmpty(_viewModel?.LastDirectory))
        {
            try
            {
                var getFolderTask = topLevel.StorageProvider.TryGetFolderFromPathAsync(_viewModel.LastDirectory);
                var delayTask = Task.Delay(GetFolderTimeoutMs);
                // If the delay wins, the folder task keeps running and its result is ignored;
                // startLocation stays null and the Documents fallback may apply.
                if (await Task.WhenAny(getFolderTask, delayTask) == getFolderTask)
                    startLocation = await getFolderTask;
            }
            catch
            {
            }
        }

        // The Documents lookup has no timeout and its failure is ignored, leaving no suggested
        // start folder.
        if (startLocation is null && fallbackToDocuments)
        {
            try
            {
                startLocation = await topLevel.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents);
            }
            catch
            {
            }
        }

        return startLocation;
    }

    private async Task RememberParentDirectoryAsync(IStorageFile file)
    {
        try
        {
            // Any failure is ignored so the picked file is still returned; a new LastDirectory
            // value is the path UpdateLastDirectoryValidation later checks.
            var parent = await file.GetParentAsync();
            if (parent?.Path is not null && _viewModel is not null)
                _viewModel.LastDirectory = parent.Path.LocalPath;
        }
        catch
        {
        }
    }

    private async Task<IStorageFile?> PickOpenFileAsync(
        string title,
        FilePickerFileType[] filters,
        bool fallbackToDocuments = true)
    {
        var topLevel = _topLevelProvider();
        if (topLevel is null)
            return null;

        var provider = topLevel.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await GetStartLocationAsync(topLevel, fallbackToDocuments)
        };
        options.FileTypeFilter = filters;

        var result = await provider.OpenFilePickerAsync(options);
        // An empty result means the user cancelled; LastDirectory is then left unchanged.
        if (result.Count == 0)
            return null;

        var file = result[0];
        // Remembering the folder before returning means the next open or save dialog starts there
        // once it passes validation.
        await RememberParentDirectoryAsync(file);
        return file;
    }

    private async Task<IStorageFile?> PickSaveFileAsync(
        string title,
        string suggestedName,
        string defaultExtension,
        FilePickerFileType[] choices)
    {
        var topLevel = _topLevelProvider();
        if (topLevel is null)
            return null;

        var provider = topLevel.StorageProvider;
        var options = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = defaultExtension,
            SuggestedStartLocation = await GetStartLocationAsync(topLevel, fallbackToDocuments: true)
        };
        // These choices only label the save dialog's types; the caller receives an IStorageFile
        // and opens its own write stream.
        options.FileTypeChoices = choices;

        var file = await provider.SaveFilePickerAsync(options);
        // A null file from SaveFilePickerAsync means cancel and leaves LastDirectory unchanged.
        if (file is null)
            return null;

        await RememberParentDirectoryAsync(file);
        return file;
    }

    public async Task ShowMessageAsync(string title, string message, string closeLabel = "확인")
    {
        // Without a Window owner the message is silently not shown and the task completes at once.
        var owner = _topLevelProvider() as Window;
        if (owner is null)
            return;

        var messageText = new TextBlock
        {
            Text = message,
            Foreground = Brush.Parse("#E1E1E6"),
            FontSize = 13,
            LineHeight = 22,
            TextWrapping = TextWrapping.Wrap
        };

        var closeButton = new Button
        {
            Content = closeLabel,
            Height = 32,
            MinWidth = 84,
            Padding = new Thickness(14, 0),
            Background = Brush.Parse("#FFB454"),
            Foreground = Brush.Parse("#121214"),
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            CornerRadius = new CornerRadius(6)
        };

        // The 380-wide window takes its height from this panel because of SizeToContent.Height.
        var content = new StackPanel { Margin = new Thickness(20), Spacing = 18 };
        content.Children.Add(messageText);
        content.Children.Add(closeButton);

        var dialog = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#1E1E22"),
            Content = content
        };

        // The close button is the only control that closes the dialog; closing through the title
        // bar ends the await too.
        closeButton.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Returns false without any UI when there is no owner window, so callers cannot tell that from
    /// a cancel.
    /// </summary>
    public Task<bool> ShowConfirmAsync(string title, string message, string confirmLabel)
    {
        var owner = _topLevelProvider() as Window;
        if (owner is null)
            return Task.FromResult(false);

        return ShowConfirmAsync(owner, title, message, confirmLabel);
    }

    /// <summary>
    /// Static so any window, not only the main top level, can own a confirmation.
    /// </summary>
    public static async Task<bool> ShowConfirmAsync(
        Window owner,
        string title,
        string message,
        string confirmLabel)
    {
        // Only the confirm button sets this to true; closing through the cancel button or the
        // title bar leaves it false.
        var result = false;

        var messageText = new TextBlock
        {
            Text = message,
            Foreground = Brush.Parse("#E1E1E6"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };

        var cancelButton = new Button
        {
            Content = "취소",
            Height = 32,
            MinWidth = 84,
            Padding = new Thickness(14, 0),
            Background = Brush.Parse("#2A2A30"),
            Foreground = Brush.Parse("#E1E1E6"),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            CornerRadius = new CornerRadius(6)
        };

        var confirmButton = new Button
        {
            Content = confirmLabel,
            Height = 32,
            MinWidth = 84,
            Padding = new Thickness(14, 0),
            Background = Brush.Parse("#FFB454"),
            Foreground = Brush.Parse("#121214"),
            FontWeight = FontWeight.Bold,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            CornerRadius = new CornerRadius(6)
        };

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8
        };
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(confirmButton);

        var content = new StackPanel { Margin = new Thickness(20), Spacing = 18 };
        content.Children.Add(messageText);
        content.Children.Add(buttons);

        var dialog = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#1E1E22"),
            Content = content
        };

        // Each handler sets result before Close, so the value is fixed when ShowDialog's task
        // completes.
        cancelButton.Click += (_, _) => { result = false; dialog.Close(); };
        confirmButton.Click += (_, _) => { result = true; dialog.Close(); };

        // Awaits the modal until it closes, then reports which button, if any, set result.
        await dialog.ShowDialog(owner);
        return result;
    }
}
