/*
 * Mirrors the view model's MAVLink messages into a named selectable text block and clears the
 * map's logging widget after five seconds without new log output. Setting ViewModel moves the
 * property-change subscription to the new instance and rebuilds the text at once.
 * SetupLogAutoClear hooks the Mapsui logger so every log entry restarts a dispatcher timer.
 * CleanupLogAutoClear undoes that hook so a later setup starts fresh.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;
using GcsX.Models;
using GcsX.ViewModels;
using Mapsui.Logging;
using Mapsui.UI.Avalonia;
using Mapsui.Widgets.InfoWidgets;

namespace GcsX.Views;

/// <summary>
/// Manages MavLinkSelectableText display, the log auto-clear timer, and ViewModel property change subscriptions.
/// </summary>
internal sealed class LogController
{
    private readonly Func<string, Control> _controlFinder;
    private readonly Func<MapControl> _mapControlProvider;
    private MainViewModel _viewModel;

    private DispatcherTimer? _logClearTimer;
    private Action<LogLevel, string, Exception>? _logCallback;

    public LogController(
        Func<string, Control> controlFinder,
        Func<MapControl> mapControlProvider)
    {
        _controlFinder = controlFinder;
        _mapControlProvider = mapControlProvider;
    }

    /// <summary>
    /// Sets the ViewModel and subscribes to property changes for log updates.
    /// </summary>
    public MainViewModel ViewModel
    {
        get => _viewModel;
        set
        {
            // Detaching from the old instance first means a replaced view model can no longer
            // raise this handler, and reassigning the same instance still leaves one subscription.
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            _viewModel = value;

            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                UpdateMavLinkSelectableText();
            }
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Sets up auto-clear of the log panel after 5 seconds of no new messages.
    /// </summary>
    public void SetupLogAutoClear()
    {
        var mapControl = _mapControlProvider();
        if (mapControl?.Map == null)
            return;

        // Only the first LoggingWidget is cleared; with no map or widget, setup does nothing and
        // may be called again later.
        var loggingWidget = mapControl.Map.Widgets.OfType<LoggingWidget>().FirstOrDefault();
        if (loggingWidget == null)
            return;

        // Timer and callback are each created once, so repeated setup calls add no extra handlers;
        // the tick keeps the widget and map control found on the first successful call until
        // cleanup.
        if (_logClearTimer == null)
        {
            _logClearTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _logClearTimer.Tick += (_, _) =>
            {
                // Stopping inside the tick makes the clear happen once per quiet spell, and the
                // timer stays idle until the next log entry.
                _logClearTimer.Stop();
                loggingWidget.Clear();
                mapControl.RefreshGraphics();
            };
        }

        if (_logCallback == null)
        {
            _logCallback = (level, message, exception) =>
            {
                // The logger may call from any thread, so the restart is posted to the UI thread
                // that owns the timer.
                Dispatcher.UIThread.Post(() =>
                {
                    // A restart posted just before cleanup may run after the timer is nulled, and
                    // this check skips it.
                    if (_logClearTimer != null)
                    {
                        _logClearTimer.Stop();
                        // Stop then Start restarts the full countdown: entries at 0 s and 3 s
                        // clear the widget at 8 s.
                        _logClearTimer.Start();
                    }
                });
            };

            Logger.LogDelegate += _logCallback;
        }
    }

    /// <summary>
    /// Cleans up the log auto-clear timer and logger callback.
    /// </summary>
    public void CleanupLogAutoClear()
    {
        if (_logCallback != null)
        {
            Logger.LogDelegate -= _logCallback;
            // Nulling both fields lets a later SetupLogAutoClear build a new timer and callback.
            _logCallback = null;
        }

        if (_logClearTimer != null)
        {
            _logClearTimer.Stop();
            _logClearTimer = null;
        }
    }

    /// <summary>
    /// Rebuilds the MavLinkSelectableText inlines from the ViewModel's MavLinkMessages collection.
    /// </summary>
    public void UpdateMavLinkSelectableText()
    {
        if (_controlFinder("MavLinkSelectableText") is not SelectableTextBlock selectableText)
            return;

        if (_viewModel == null)
            return;

        selectableText.Inlines?.Clear();

        if (selectableText.Inlines == null)
            return;

        // Each message becomes three runs, e.g. "[14:03:07] " in grey, "[INFO] " in bold severity
        // colour (or the fallback when none is given), then the white text ending in a newline.
        foreach (var message in _viewModel.MavLinkMessages)
        {
            var timestampRun = new Run($"[{message.Timestamp:HH:mm:ss}] ")
            {
                Foreground = Brush.Parse("#8E8E9F")
            };
            selectableText.Inlines.Add(timestampRun);

            var severityRun = new Run($"[{message.SeverityText}] ")
            {
                Foreground = Brush.Parse(!string.IsNullOrEmpty(message.SeverityColor)
                    ? message.SeverityColor : "#00FFC2"),
                FontWeight = Avalonia.Media.FontWeight.Bold
            };
            selectableText.Inlines.Add(severityRun);

            var messageRun = new Run($"{message.Message}\n")
            {
                Foreground = Brushes.White
            };
            selectableText.Inlines.Add(messageRun);
        }
    }
}
