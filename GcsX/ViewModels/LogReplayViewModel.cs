/*
 * Drives playback of a mounted IReplaySource for the replay tab. LoadSource closes any previous
 * source, subscribes to the new one's StateReset, resets the bound playback fields and starts a
 * 200 ms dispatcher timer that copies the source's playing state and position into them. Slider
 * drags go through BeginScrub, ScrubTo and EndScrub, which seek the source and queue a state
 * apply. Applies run on one background worker that coalesces requests under _applyLock, so
 * intermediate drag positions are skipped while rebuild requests accumulate. Close stops the timer
 * and disposes the source.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Services;

namespace GcsX.ViewModels;

// Replay-tab view model. Owns the currently loaded source (tlog or dlog), its playback
// position/speed/state, and raises events the View listens to.
public partial class LogReplayViewModel : ObservableObject
{
    /// <summary>
    /// Guards the three pending/worker fields below, which both the UI thread and the apply worker
    /// read and write.
    /// </summary>
    private readonly object _applyLock = new();
    private IReplaySource? _source;
    private Avalonia.Threading.DispatcherTimer? _timer;
    /// <summary>
    /// True between BeginScrub and EndScrub; Poll stops overwriting PositionSeconds while it is
    /// set.
    /// </summary>
    private bool _scrubbing;
    private double _pendingApplyAt;
    private bool _pendingRebuildHistory;
    /// <summary>
    /// Set while a worker task exists, so RequestStateApply starts at most one at a time.
    /// </summary>
    private bool _applyWorkerRunning;

    [ObservableProperty] private bool _isActive;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlayPauseText))]
    private bool _isPlaying;

    [ObservableProperty] private double _durationSeconds;

    [ObservableProperty] private double _positionSeconds;

    [ObservableProperty] private string _fileName = "";

    [ObservableProperty] private string _timeText = "00:00 / 00:00";

    [ObservableProperty] private string _kindLabel = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SpeedText))]
    private double _speed = 1.0;

    public string PlayPauseText => IsPlaying ? "⏸" : "▶";

    // Whole multipliers show without a decimal, fractional ones with one.
    public string SpeedText => Speed == Math.Floor(Speed) ? $"{Speed:0}×" : $"{Speed:0.0}×";

    /// <summary>
    /// CycleSpeed walks these in order, wrapping from 16 back to 0.5.
    /// </summary>
    private static readonly double[] SpeedSteps = { 0.5, 1, 2, 4, 8, 16 };

    // Pause between successive state applies so a slider drag doesn't flood the source.
    private static readonly TimeSpan ScrubApplyInterval = TimeSpan.FromMilliseconds(60);

    // Raised with (seconds, rebuildHistory) when the source resets its state.
    public event Action<double, bool>? StateReset;
    public event Action? ActiveChanged;

    // Mounts a replay source (tlog or dlog).
    public void LoadSource(IReplaySource source, string fileName)
    {
        // The previous source is unsubscribed and disposed before the new one replaces it.
        CloseSource();

        _source = source;
        source.StateReset += OnSourceStateReset;
        FileName = fileName;
        KindLabel = source.KindLabel;
        DurationSeconds = source.DurationSeconds;
        PositionSeconds = 0;
        Speed = 1.0;
        IsPlaying = false;
        IsActive = true;
        UpdateTimeText();
        StartTimer();
        // Applies position zero with a history rebuild so the shown state matches the fresh
        // position.
        RequestStateApply(0, rebuildHistory: true);
    }

    private void OnSourceStateReset(double at, bool rebuildHistory) => StateReset?.Invoke(at, rebuildHistory);

    private void StartTimer()
    {
        if (_timer != null) return;
        // An existing timer is reused; this tick rate bounds how stale the shown position can be.
        _timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    private void Poll()
    {
        var source = _source;
        if (source == null) return;
        IsPlaying = source.IsPlaying;
        // IsPlaying is still refreshed during a drag; only the position is held back.
        if (_scrubbing) return; // don't fight the user's drag
        PositionSeconds = source.PositionSeconds;
        UpdateTimeText();
    }

    [RelayCommand]
    private void PlayPause()
    {
        var source = _source;
        if (source == null) return;
        if (source.IsPlaying) source.Pause();
        else source.Play();
        // Read back from the source rather than toggled locally, so the UI shows what the source
        // actually did.
        IsPlaying = source.IsPlaying;
    }

    [RelayCommand]
    private void CycleSpeed()
    {
        // IndexOf uses exact equality; for 16 (index 5), (5+1)%6 = 0 gives 0.5, and a Speed not in
        // the table gives -1, so index 0 (0.5) is chosen.
        int i = Array.IndexOf(SpeedSteps, Speed);
        Speed = SpeedSteps[(i + 1) % SpeedSteps.Length];
    }

    [RelayCommand]
    private void Close()
    {
        CloseSource();
        // Only Close stops the timer; LoadSource's CloseSource call leaves it running.
        _timer?.Stop();
        _timer = null;
        IsPlaying = false;
        IsActive = false;
    }

    private void CloseSource()
    {
        var source = _source;
        _source = null;
        if (source == null) return;
        source.StateReset -= OnSourceStateReset;
        // Stop and Dispose failures are swallowed so closing always completes; _source is already
        // null by then.
        try { source.Stop(); } catch { }
        try { source.Dispose(); } catch { }
    }

    partial void OnIsActiveChanged(bool value) => ActiveChanged?.Invoke();

    partial void OnSpeedChanged(double value)
    {
        // Pushes every Speed change to the source, including LoadSource's reset to 1.0, which
        // happens after _source is set.
        if (_source != null) _source.Speed = value;
    }

    // --- Timeline ---------------------------------------------------------------------------
    // The View's slider drives these. BeginScrub/EndScrub bracket a drag; ScrubTo moves the
    // position while dragging; EndScrub commits the jump and rebuilds history.

    public void BeginScrub() => _scrubbing = true;

    public void ScrubTo(double seconds)
    {
        PositionSeconds = seconds;
        UpdateTimeText();
        // No history rebuild during a drag; EndScrub requests it once on release.
        Seek(seconds, rebuildHistory: false);
    }

    public void EndScrub(double seconds)
    {
        PositionSeconds = seconds;
        UpdateTimeText();
        Seek(seconds, rebuildHistory: true);
        // Cleared after the final seek so Poll resumes following the source's position.
        _scrubbing = false;
    }

    private void Seek(double seconds, bool rebuildHistory)
    {
        var source = _source;
        if (source == null) return;
        source.Seek(seconds);
        RequestStateApply(seconds, rebuildHistory);
    }

    private void RequestStateApply(double seconds, bool rebuildHistory)
    {
        lock (_applyLock)
        {
            _pendingApplyAt = seconds;
            // OR-ing keeps a pending rebuild from being lost when a later non-rebuild drag
            // position overwrites the target.
            _pendingRebuildHistory |= rebuildHistory;
            // A running worker will pick up the new values, so only the first request launches a
            // task.
            if (_applyWorkerRunning) return;
            _applyWorkerRunning = true;
        }

        _ = System.Threading.Tasks.Task.Run(() =>
        {
            while (true)
            {
                double target;
                bool rebuild;
                lock (_applyLock)
                {
                    target = _pendingApplyAt;
                    rebuild = _pendingRebuildHistory;
                    // Consumed here; a rebuild requested after this point is caught by the exit
                    // check below.
                    _pendingRebuildHistory = false;
                }

                var source = _source;
                // Source closed: the worker ends and clears its flag so a later source can start a
                // new one.
                if (source == null)
                {
                    lock (_applyLock) _applyWorkerRunning = false;
                    return;
                }

                try { source.ApplyStateAt(target, rebuild); }
                catch (Exception) { }

                // Throttle so repeated requests during a drag are coalesced.
                Thread.Sleep(ScrubApplyInterval);

                lock (_applyLock)
                {
                    // Exits only if nothing new arrived during the apply and sleep. For example,
                    // requests at 11 and 12 s while 10 s is applying lead to 12 s being applied
                    // next and 11 s never.
                    if (_pendingApplyAt == target && !_pendingRebuildHistory)
                    {
                        _applyWorkerRunning = false;
                        break;
                    }
                }
            }
        });
    }

    private void UpdateTimeText() => TimeText = $"{Format(PositionSeconds)} / {Format(DurationSeconds)}";

    private static string Format(double seconds)
    {
        // Negatives clamp to zero; TotalMinutes keeps counting past an hour, so 3725 s shows
        // 62:05.
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";
    }
}
