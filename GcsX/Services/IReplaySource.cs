/*
 * Replay control with play, pause, stop, seek and adjustable speed over a duration; ApplyStateAt
 * takes a rebuildHistory flag, and the source is disposable.
 */
namespace GcsX.Services;

public interface IReplaySource : IDisposable
{
    string KindLabel { get; }
    bool HasLog { get; }
    bool IsPlaying { get; }
    double DurationSeconds { get; }
    double PositionSeconds { get; }
    double Speed { get; set; }
    void Play();
    void Pause();
    void Stop();
    void Seek(double seconds);
    void ApplyStateAt(double seconds, bool rebuildHistory);
    /// <summary>
    /// Has the same parameter types as ApplyStateAt, a time in seconds and a flag.
    /// </summary>
    event Action<double, bool> StateReset;
}
