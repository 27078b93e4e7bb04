using System.IO;
using Avalonia.Controls;
using Avalonia.Threading;

namespace GcsX.Services;

/// <summary>
/// Catches a renderer that stops producing frames while the process and its UI
/// thread stay alive.
///
///   * A FRAME is a serviced RequestAnimationFrame callback.  No frame for a whole
///     threshold window while the 1 s UI timer kept ticking counts as a stalled
///     window.
///   * If far more time than one timer interval passed between ticks, the UI thread
///     was starved rather than the renderer frozen: the stall window restarts with
///     a fresh frame request.
///
/// When the stall holds for two full windows, the watchdog marks safe rendering
/// for the next launch (<c>settings/safe_render</c>) and logs why to
/// <c>settings/crash.log</c>.  After tripping the watchdog stops itself.
/// </summary>
public sealed class RenderStallWatchdog
{
    /// <summary>
    /// A tick gap above this is taken as UI-thread starvation, not a renderer freeze, and resets
    /// the stall count.
    /// </summary>
    private const long TimerStarvedMs = 5_000;   // 5x the 1 s UI timer
    /// <summary>
    /// With the default 15 s threshold, tripping needs at least about 30 s of frameless but
    /// regularly ticking time.
    /// </summary>
    private const int StallWindowsToTrip = 2;    // stall must hold across two full windows on a NON-starved pump
    private readonly TopLevel _top;
    private DispatcherTimer? _timer;
    private long _lastFrameMs;
    private long _lastTickMs;
    private long _windowStartMs;                 // when the current possible-stall window began
    private int _stallWindows;
    private bool _tripped;
    private readonly TimeSpan _threshold;

    /// <summary>
    /// The threshold is stored as given; nothing here checks that it is positive.
    /// </summary>
    public RenderStallWatchdog(TopLevel top, int thresholdSeconds = 15)
    {
        _top = top;
        _threshold = TimeSpan.FromSeconds(thresholdSeconds);
    }

    public void Start()
    {
        // TickCount64 is monotonic and does not wrap in practice, unlike wall-clock time, so the
        // gaps stay valid across clock changes.
        var now = Environment.TickCount64;
        _lastFrameMs = now;
        _lastTickMs = now;
        _windowStartMs = now;
        _stallWindows = 0;
        // Calling Start again creates a second timer without stopping the first; the earlier
        // handler keeps firing.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        RequestFrame();
    }

    public void Stop()
    {
        // Stop leaves _tripped unchanged, so a tripped watchdog restarted via Start still returns
        // immediately on every tick.
        _timer?.Stop();
        _timer = null;
    }

    private void Tick()
    {
        if (_tripped) return;
        var now = Environment.TickCount64;
        // The tick time is updated before the starvation check, so a single late tick resets only
        // once.
        var gap = now - _lastTickMs;             // real time since the previous tick
        _lastTickMs = now;

        // If far more than one timer interval passed, the UI thread was starved and
        // this tick was late, not the renderer frozen — restart the stall window
        // WITH a frame request.
        if (gap > TimerStarvedMs)
        {
            _windowStartMs = now;
            _stallWindows = 0;
            // Without a new request after a starved gap, no frame callback may be pending, and the
            // window would count as stalled even if rendering is fine.
            RequestFrame();
            return;
        }

        // The frame callback only moves _lastFrameMs forward. Any frame after the window start
        // counts as progress.
        if (_lastFrameMs > _windowStartMs)
        {
            // The window restarts at the frame time, not now, so the next threshold is measured
            // from the last real frame.
            _windowStartMs = _lastFrameMs;       // a real frame closes the window
            _stallWindows = 0;
        }
        else if (now - _windowStartMs > _threshold.TotalMilliseconds)
        {
            // The threshold is compared in milliseconds, so with 15 s a window counts after more
            // than 15,000 ms without a frame.
            _stallWindows++;                     // unstarved pump, zero frames for a full window
            _windowStartMs = now;                // fresh evidence window for the next reading
            if (_stallWindows >= StallWindowsToTrip)
            {
                // Set before OnStall so a reentrant or queued tick cannot write the log twice.
                _tripped = true;                 // one shot — never re-arm
                _timer?.Stop();
                OnStall();
                return;
            }
        }

        // Each tick asks for a fresh frame, so a stall means requests went unanswered, not that
        // none were made.
        RequestFrame();
    }

    /// <summary>
    /// Best-effort frame kick.  Render exceptions are swallowed here.
    /// </summary>
    private void RequestFrame()
    {
        try
        {
            // The callback runs on a later rendered frame. Only its timestamp is used, so repeated
            // pending requests are harmless.
            _top.RequestAnimationFrame(_ => _lastFrameMs = Environment.TickCount64);
        }
        catch { }
    }

    private void OnStall()
    {
        try
        {
            // A per-user ApplicationData location under GcsX/settings. The marker file's presence,
            // not its text, is what the next launch checks.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GcsX", "settings");
            Directory.CreateDirectory(dir);
            var safe = Path.Combine(dir, "safe_render");
            // The marker is not overwritten if it exists, but the log line is appended on every
            // trip.
            if (!File.Exists(safe))
                File.WriteAllText(safe, "auto-enabled after render stall");
            // Local time is used for the log stamp only; detection uses TickCount64.
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] (render-watchdog) render stall detected (no frame for " +
                $"{StallWindowsToTrip} consecutive {_threshold.TotalSeconds:0}s windows while the UI timer kept ticking) -> safe_render enabled for next launch\r\n\r\n");
        }
        catch { }
    }
}
