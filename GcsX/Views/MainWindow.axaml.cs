/*
 * Keeps the main window's geometry and the main view's layout and map state in a JSON settings
 * file, handles dropped .bin/.log files, and guards shutdown. The constructor reads the file
 * before the window is shown, so startup size and location apply. OnOpened then reapplies
 * position, maximized state and view settings once Content exists. While the window is open, the
 * position and property handlers keep normal-state snapshots. OnClosing writes those snapshots
 * back and then disposes the view model graph. Escape minimizes on Windows, and holding it closes
 * the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GcsX.Services;
using GcsX.Settings;
using GcsX.Utils;
using GcsX.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace GcsX.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once in the constructor; both LoadSettings and SaveSettings read and write this same
        /// file.
        /// </summary>
        private readonly string _settingsPath;
        /// <summary>
        /// Stays null when the file is missing, deserializes to null, or fails to read; OnOpened
        /// then skips every restore step.
        /// </summary>
        private AppSettings? _loadedSettings;

        private const int VkEscape = 0x1B;

        /// <summary>
        /// The Tick handler is attached on each Escape press and detached when it fires, so it
        /// never holds more than one subscription.
        /// </summary>
        private readonly DispatcherTimer _escapeHoldTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Stays true from the first Escape press until the timer fires, so auto-repeat key-downs
        /// during a hold do not restart the timer.
        /// </summary>
        private bool _escapeHoldActive;

        /// <summary>
        /// One-shot flags so each startup timeline mark is recorded only on the first layout pass.
        /// </summary>
        private bool _firstMeasureMarked;
        private bool _firstArrangeMarked;

        /// <summary>
        /// Set only after the user confirms; the following Close() then passes the flashing check
        /// in OnClosing.
        /// </summary>
        private bool _closeWhileFlashingConfirmed;

        /// <summary>
        /// The high bit (0x8000) of the result reports whether the key is down at the moment of the
        /// call; it is reached only through the Windows-only Escape path.
        /// </summary>
        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern short GetAsyncKeyState(int virtualKey);

        public MainWindow()
        {
            // Must run before LoadSettings, which sets Width, Height, Position and
            // WindowStartupLocation on the window.
            InitializeComponent();
            StartupTimeline.Mark("  win: InitializeComponent");

            // The settings file lives in a GcsX subfolder of the per-user application-data folder.
            _settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GcsX",
                "settings.json");

            // Runs in the constructor so WindowStartupLocation and size take effect before the
            // first show.
            LoadSettings();
            StartupTimeline.Mark("  win: LoadSettings");

            // Track normal-state position continuously instead of snapshotting it on close.
            PositionChanged += OnWindowPositionChanged;

            // Direct plus Bubble lets drags over child controls reach the window's handlers after
            // bubbling up.
            AddHandler(DragDrop.DragOverEvent, OnDragOver, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            AddHandler(DragDrop.DropEvent, OnDrop, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

            // Tunnel, so the Window sees Escape before child controls do.
            AddHandler(InputElement.KeyDownEvent, OnEscapeKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        /// <summary>
        /// ESC minimizes the window (Windows only).
        /// Holding ESC for 2s closes the window.
        /// </summary>
        private void OnEscapeKeyDown(object? sender, KeyEventArgs e)
        {
            // Returns on non-Windows, on any other key, or while a hold is already pending.
            if (!OperatingSystem.IsWindows()
                || e.Key != Key.Escape
                || _escapeHoldActive)
            {
                return;
            }

            // Marked handled so child controls do not also act on this Escape.
            e.Handled = true;
            _escapeHoldActive = true;
            _escapeHoldTimer.Tick += OnEscapeHoldElapsed;
            _escapeHoldTimer.Start();
            // Minimizes at once; the timer keeps running while the window is minimized.
            WindowState = WindowState.Minimized;
        }

        private void OnEscapeHoldElapsed(object? sender, EventArgs e)
        {
            // Stops and unsubscribes first, so each press yields exactly one tick.
            _escapeHoldTimer.Stop();
            _escapeHoldTimer.Tick -= OnEscapeHoldElapsed;
            _escapeHoldActive = false;

            // Polls the key state from the OS at the two-second mark. A release and a re-press
            // inside those two seconds therefore also counts as held.
            if ((GetAsyncKeyState(VkEscape) & 0x8000) != 0)
            {
                Close();
            }
        }

        /// <summary>
        /// Passes through to the base; the only addition is the one-time timeline mark.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (!_firstMeasureMarked)
            {
                _firstMeasureMarked = true;
                StartupTimeline.Mark("  win: platform+GPU ready");
            }

            return base.MeasureOverride(availableSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (!_firstArrangeMarked)
            {
                _firstArrangeMarked = true;
                StartupTimeline.Mark("  win: measure done");
            }

            return base.ArrangeOverride(finalSize);
        }

        /// <summary>
        /// Copy is offered only if at least one dragged item has a .bin or .log extension, ignoring
        /// case. For example, "FLIGHT.BIN" is accepted, while a lone "notes.txt" is refused.
        /// </summary>
        private void OnDragOver(object? sender, DragEventArgs e)
        {
            // Only accept files
            if (e.DataTransfer.Contains(global::Avalonia.Input.DataFormat.File))
            {
                var files = e.DataTransfer.TryGetFiles();
                // The `?? false` treats a null result from TryGetFiles as no log file.
                var hasLogFile = files?.Any(f => s_logExtensions.Contains(
                    Path.GetExtension(f.Name), StringComparer.OrdinalIgnoreCase)) ?? false;
                e.DragEffects = hasLogFile ? DragDropEffects.Copy : DragDropEffects.None;
            }
            else
            {
                e.DragEffects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Entries include the dot to match what Path.GetExtension returns.
        /// </summary>
        private static readonly string[] s_logExtensions = [".bin", ".log"];

        /// <summary>
        /// An async void event handler, so the catch stops exceptions from reaching the dispatcher.
        /// Only the first matching local file is opened.
        /// </summary>
        private async void OnDrop(object? sender, DragEventArgs e)
        {
            try
            {
                if (!e.DataTransfer.Contains(global::Avalonia.Input.DataFormat.File))
                {
                    return;
                }

                var files = e.DataTransfer.TryGetFiles();
                if (files == null)
                {
                    return;
                }

                var supportedFile = files
                    .Select(f => f.TryGetLocalPath())
                    .Where(p => p != null)
                    .FirstOrDefault(p => s_logExtensions.Contains(
                        Path.GetExtension(p), StringComparer.OrdinalIgnoreCase));

                // Hand the file to the ViewModel; it owns the open.
                if (supportedFile != null && Content is MainView mainView && mainView.DataContext is MainViewModel vm
                    && vm.OpenLogAnalysisWindowAsync != null)
                {
                    // If the view model or its delegate is missing, nothing opens, but the drop is
                    // still marked handled.
                    await vm.OpenLogAnalysisWindowAsync(supportedFile);
                }

                e.Handled = true;
            }
            catch (Exception)
            {
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            // Runs after the constructor, when Content is set, so MainView can be configured here.
            base.OnOpened(e);

            // Screens are checked again at open time. A maximized window saved off-screen
            // therefore opens normal and centered.
            if (_loadedSettings != null &&
                IsWindowPositionValid((int)_loadedSettings.WindowX, (int)_loadedSettings.WindowY, (int)_loadedSettings.WindowWidth, (int)_loadedSettings.WindowHeight))
            {
                Position = new PixelPoint((int)_loadedSettings.WindowX, (int)_loadedSettings.WindowY);

                // Restore maximized state AFTER positioning
                if (Enum.TryParse<Avalonia.Controls.WindowState>(_loadedSettings.WindowState, out var windowState))
                {
                    // Only Maximized is restored, since Minimized is never saved (see
                    // _lastShownState).
                    if (windowState == Avalonia.Controls.WindowState.Maximized)
                    {
                        WindowState = Avalonia.Controls.WindowState.Maximized;
                    }
                }
            }

            // Now apply remaining settings to MainView
            if (_loadedSettings != null && Content is MainView mainView)
            {
                // Values of 100 or less, including 0 for missing JSON properties, fall back to
                // 280, 320 and 320.
                mainView.Column0Width = _loadedSettings.Column0Width > 100 ? _loadedSettings.Column0Width : 280;
                mainView.Column2Width = _loadedSettings.Column2Width > 100 ? _loadedSettings.Column2Width : 320;
                mainView.Column6Width = _loadedSettings.Column6Width > 100 ? _loadedSettings.Column6Width : 320;

                // When null, MainView keeps its own column widths.
                if (_loadedSettings.DataGridColumnWidths != null)
                {
                    mainView.DataGridColumnWidths = _loadedSettings.DataGridColumnWidths;
                }

                if (mainView.DataContext is MainViewModel vm)
                {
                    vm.IsFlightView = _loadedSettings.IsFlightView;
                }

                // Missing provider or layer names default to "Google" and "Street".
                mainView.RestoreMapSettings(
                    _loadedSettings.MapCenterX,
                    _loadedSettings.MapCenterY,
                    _loadedSettings.MapResolution,
                    _loadedSettings.MapProvider ?? "Google",
                    _loadedSettings.MapLayer ?? "Street"
                );

                mainView.ShowDebugInfo = _loadedSettings.ShowMapDebugInfo;
                // A limit of 0 or below becomes 10.
                mainView.MapFpsLimit = _loadedSettings.MapFpsLimit > 0 ? _loadedSettings.MapFpsLimit : 10;
            }
        }

        /// <summary>
        /// The first close during flashing is cancelled and a confirmation runs asynchronously. On
        /// confirm, Close() re-enters here with the flag set. OS shutdown skips the prompt.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Ask before closing while firmware is being flashed, unless the OS is shutting down.
            if (!_closeWhileFlashingConfirmed && e.CloseReason != WindowCloseReason.OSShutdown
                && Content is MainView flashingView && flashingView.DataContext is MainViewModel flashingVm
                && flashingVm.Firmware.IsFlashing && flashingVm.ShowConfirmAsync != null)
            {
                e.Cancel = true;
                // Not awaited, because Cancel must be set before this synchronous override
                // returns.
                _ = ConfirmCloseWhileFlashingAsync(flashingVm);
                return;
            }

            // Saves before disposal, since SaveSettings reads MainView and map state.
            SaveSettings();

            if (Content is MainView mainView && mainView.DataContext is MainViewModel vm)
            {
                // Board settings and app config are written out before the view model graph is
                // torn down.
                vm.SaveCurrentBoardSettings(mainView.TreeScrollPercent);
                vm.FlushAppConfig();
                DisposeViewModelGraph(vm);
            }

            base.OnClosing(e);
        }

        private async Task ConfirmCloseWhileFlashingAsync(MainViewModel vm)
        {
            bool confirmed;
            try
            {
                // ShowConfirmAsync was checked for null in OnClosing; a failing dialog counts as a
                // refusal.
                confirmed = await vm.ShowConfirmAsync(
                    "펌웨어 플래싱 중 (Firmware flashing)",
                    "펌웨어를 플래싱하는 중입니다.\n\n지금 종료하면 보드에 온전한 펌웨어가 남지 않아 부팅되지 않을 수 있으며, USB로 다시 플래싱해야만 복구할 수 있습니다.\n\n그래도 종료하시겠습니까?",
                    "종료 (Close)");
            }
            catch
            {
                confirmed = false;
            }

            if (!confirmed)
            {
                return;
            }

            _closeWhileFlashingConfirmed = true;
            // Re-enters OnClosing, which now saves settings and disposes the view model.
            Close();
        }

        /// <summary>
        /// Each step is isolated, so one failure does not skip the rest; the view model itself is
        /// disposed last.
        /// </summary>
        private static void DisposeViewModelGraph(MainViewModel vm)
        {
            // Child services are disposed before the VM itself.
            SafeCleanup(() => vm.RtspCamera.Dispose(), "RtspCamera");
            SafeCleanup(() => vm.Setup.SitlCard.Dispose(), "SitlCard");
            SafeCleanup(() => vm.Setup.NtripRtkCard.Dispose(), "NtripRtkCard");
            SafeCleanup(() => vm.Setup.MotorTestCard.Dispose(), "MotorTestCard");
            SafeCleanup(() => vm.Joystick.StopBeforeShutdown(), "Joystick");
            SafeCleanup(() => vm.MavLinkService.Disconnect(false, true), "MavLinkService");
            SafeCleanup(vm.Dispose, "MainViewModel");
        }

        /// <summary>
        /// Runs the action and swallows any exception so shutdown can continue.
        /// </summary>
        private static void SafeCleanup(Action action, string what)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A missing file or any read or parse error gives a centered 1050x600 window. A file
        /// holding JSON null leaves the window's defaults.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(_settingsPath))
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    Width = 1050;
                    Height = 600;
                    return;
                }

                var json = File.ReadAllText(_settingsPath);
                var settings = JsonSerializer.Deserialize<AppSettings>(json);

                if (settings != null)
                {
                    _loadedSettings = settings;

                    // Coordinates are truncated from double to int before the screen check.
                    if (IsWindowPositionValid((int)settings.WindowX, (int)settings.WindowY, (int)settings.WindowWidth, (int)settings.WindowHeight))
                    {
                        Position = new PixelPoint((int)settings.WindowX, (int)settings.WindowY);
                        WindowStartupLocation = WindowStartupLocation.Manual;
                    }
                    else
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    }

                    // Sizes at or below the thresholds fall back; for example, a saved width of
                    // 350 opens at 1050.
                    Width = settings.WindowWidth > 400 ? settings.WindowWidth : 1050;
                    Height = settings.WindowHeight > 300 ? settings.WindowHeight : 600;
                }
            }
            catch (Exception)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Width = 1050;
                Height = 600;
            }
        }

        /// <summary>
        /// Both stay null until the first position or resize event in the normal state.
        /// </summary>
        private PixelPoint? _normalPosition;
        private Size? _normalSize;
        private WindowState _lastShownState = WindowState.Normal;

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == WindowStateProperty)
            {
                // Keep the last non-minimized state so SaveSettings() never persists
                // WindowState.Minimized: restoring would otherwise reopen the window minimized.
                if (WindowState != WindowState.Minimized)
                {
                    _lastShownState = WindowState;
                }
                return;
            }

            // Capture the normal-state size on each resize so it survives a maximize.
            if (change.Property == ClientSizeProperty
                && WindowState == WindowState.Normal
                && IsVisible)
            {
                _normalSize = ClientSize;
            }
        }

        private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e)
        {
            // Moves while maximized are ignored, so the saved position is where the window
            // restores to.
            if (WindowState == WindowState.Normal)
            {
                // -32000 is Win32's minimized sentinel position: never overwrite the real
                // snapshot with it.
                if (e.Point.X > -30000)
                {
                    _normalPosition = e.Point;
                }
            }
        }

        /// <summary>
        /// Any failure, such as an IO error, silently leaves the previous file in place.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                var dir = Path.GetDirectoryName(_settingsPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // When not Normal, the last normal size is saved, falling back to Width and
                // Height. For example, a window at 1200x800 maximized to 1920x1080 saves 1200x800.
                var saveSize = WindowState != WindowState.Normal
                    ? _normalSize ?? new Size(Width, Height)
                    : ClientSize;

                var settings = new AppSettings
                {
                    WindowWidth = saveSize.Width,
                    WindowHeight = saveSize.Height,
                    WindowState = (WindowState == WindowState.Minimized ? _lastShownState : WindowState).ToString()
                };

                // Uses the same rule as the size: off Normal, the last normal-state position wins
                // if one was captured.
                var savePos = WindowState != WindowState.Normal ? _normalPosition ?? Position : Position;

                settings.WindowX = savePos.X;
                settings.WindowY = savePos.Y;

                // Save MainView settings
                if (Content is MainView mainView)
                {
                    settings.Column0Width = mainView.Column0Width;
                    settings.Column2Width = mainView.Column2Width;
                    settings.Column6Width = mainView.Column6Width;
                    settings.DataGridColumnWidths = mainView.DataGridColumnWidths;

                    if (mainView.DataContext is MainViewModel vm)
                    {
                        settings.IsFlightView = vm.IsFlightView;
                    }

                    // Save Map State
                    var mapControl = mainView.GetMapControl();
                    // Viewport fields are set only when a navigator exists; otherwise they keep
                    // AppSettings' defaults.
                    if (mapControl?.Map?.Navigator != null)
                    {
                        var viewport = mapControl.Map.Navigator.Viewport;
                        settings.MapCenterX = viewport.CenterX;
                        settings.MapCenterY = viewport.CenterY;
                        settings.MapResolution = viewport.Resolution;
                    }

                    settings.MapProvider = mainView.CurrentProviderName;
                    settings.MapLayer = mainView.CurrentLayerName;
                    settings.ShowMapDebugInfo = mainView.ShowDebugInfo;
                    settings.MapFpsLimit = mainView.MapFpsLimit;
                }

                // The whole file is rewritten as indented JSON on each close.
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_settingsPath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A rectangle is valid if its overlap with any screen's working area exceeds 100 px wide
        /// and 50 px tall. For example, x=-1150 with width 1200 on a screen starting at 0 overlaps
        /// 50 px and is rejected.
        /// </summary>
        private bool IsWindowPositionValid(int x, int y, int width, int height)
        {
            var windowRect = new PixelRect(x, y, width, height);

            // Without screen information the position counts as invalid, and the callers center or
            // skip it.
            if (Screens.All == null) return false;

            foreach (var screen in Screens.All)
            {
                var intersection = Intersect(screen.WorkingArea, windowRect);
                // Accept if at least 100px wide and 50px tall is visible
                if (intersection.Width > 100 && intersection.Height > 50)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an empty rect when there is no overlap. For example, (0,0,1920,1080) and
        /// (1800,100,400,300) give x=1800, y=100, r=1920, b=400, so 120x300. Rects that only touch
        /// edges give zero width, which fails the check.
        /// </summary>
        private PixelRect Intersect(PixelRect r1, PixelRect r2)
        {
            int x = Math.Max(r1.X, r2.X);
            int y = Math.Max(r1.Y, r2.Y);
            int r = Math.Min(r1.X + r1.Width, r2.X + r2.Width);
            int b = Math.Min(r1.Y + r1.Height, r2.Y + r2.Height);

            if (r >= x && b >= y)
                return new PixelRect(x, y, r - x, b - y);

            return new PixelRect(0, 0, 0, 0);
        }
    }
}
