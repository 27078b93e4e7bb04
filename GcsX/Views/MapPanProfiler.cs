using System;
using System.Diagnostics;
using Avalonia.Controls;

namespace GcsX.Views;

/// <summary>
/// Map debug profiler: times the pointer-move handler while panning (RecordSample) and the
/// rendered frame rate (StartFrameProfiler), and writes a summary to the debug output once a
/// second while it is enabled.
/// </summary>
internal sealed class MapPanProfiler
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _frameProfilerRunning;
    private long _windowStart;
    private long _lastFrame;
    private int _frames;
    private long _worstFrame;
    private int _samples;
    private long _sampleTotal;
    private long _worstSample;

    public long ElapsedTicks => _clock.ElapsedTicks;

    /// <summary>Records one handler run that began at startTicks (a value of ElapsedTicks).</summary>
    public void RecordSample(long startTicks)
    {
        long duration = ElapsedTicks - startTicks;
        _samples++;
        _sampleTotal += duration;
        if (duration > _worstSample) _worstSample = duration;
    }

    /// <summary>
    /// Counts frames through animation-frame callbacks until enabled returns false. A second call
    /// while it runs does nothing.
    /// </summary>
    public void StartFrameProfiler(TopLevel topLevel, Func<bool> enabled)
    {
        if (_frameProfilerRunning) return;
        _frameProfilerRunning = true;
        _windowStart = _lastFrame = ElapsedTicks;
        _frames = 0;
        _worstFrame = 0;

        void OnFrame(TimeSpan _)
        {
            if (!enabled())
            {
                _frameProfilerRunning = false;
                return;
            }
            long now = ElapsedTicks;
            _frames++;
            _worstFrame = Math.Max(_worstFrame, now - _lastFrame);
            _lastFrame = now;
            if (now - _windowStart >= Stopwatch.Frequency)
            {
                double seconds = (double)(now - _windowStart) / Stopwatch.Frequency;
                Debug.WriteLine(
                    $"[MapPan] {_frames / seconds:F1} fps, worst frame {ToMs(_worstFrame):F1} ms, " +
                    $"pointer-move {_samples}x avg {(_samples > 0 ? ToMs(_sampleTotal) / _samples : 0):F2} ms, max {ToMs(_worstSample):F2} ms");
                _windowStart = now;
                _frames = 0;
                _worstFrame = 0;
                _samples = 0;
                _sampleTotal = 0;
                _worstSample = 0;
            }
            topLevel.RequestAnimationFrame(OnFrame);
        }

        topLevel.RequestAnimationFrame(OnFrame);
    }

    private static double ToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
}
