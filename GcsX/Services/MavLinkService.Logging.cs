using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GcsX.Utils;

namespace GcsX.Services;

public partial class MavLinkService
{
    public readonly record struct GimbalManagerInfo(byte DeviceId, uint CapFlags);

    public readonly record struct GimbalAttitude(GimbalControl.AttitudeSource Source, byte DeviceId, ushort Flags, GimbalControl.Euler Euler);

    public readonly record struct GimbalTarget(bool UseManager, byte DeviceId)
    {
        /// <summary>
        /// Device id 0 with UseManager false targets the gimbal without going through a gimbal
        /// manager.
        /// </summary>
        public static GimbalTarget Classic { get { return new GimbalTarget(false, 0); } }
    }

    private readonly record struct CmdParams(ushort Command, float P1, float P2, float P3, float P4, float P5, float P7);

    private readonly record struct FtpSendResult(MAVLink.mavlink_file_transfer_protocol_t? Response, FtpSendOutcome Outcome);

    /// <summary>
    /// One log file per stream and session, kept open instead of open/write/close per event.
    /// The first write starts a dedicated drain thread that owns the file exclusively, so no
    /// write can interleave; lines queue in a bounded FIFO (new lines are dropped when full).
    /// Batched flushing bounds data lost on a hard crash to about a second.
    /// </summary>
    private sealed class LogSink
    {
        private const int MaxQueuedLines = 8192;

        /// <summary>
        /// Hard per-file cap. Past the cap the sink writes one marker line and discards
        /// further lines for this session.
        /// </summary>
        private const long MaxLogFileBytes = 8 * 1024 * 1024;

        /// <summary>Files kept per stream, newest first.</summary>
        private const int KeepSessions = 10;

        private readonly string _namePrefix;
        /// <summary>Starts the drain thread on the first Write(); construction spawns nothing.</summary>
        private readonly Lazy<Thread> _thread;
        /// <summary>FIFO, bounded, thread-safe: the producer never blocks (TryAdd).</summary>
        private readonly BlockingCollection<string> _queue = new(MaxQueuedLines);

        internal LogSink(string namePrefix)
        {
            _namePrefix = namePrefix;
            // Start runs at most once, under the default thread-safe Lazy mode, even when several
            // threads write first at the same time.
            _thread = new Lazy<Thread>(Start);
        }

        internal void Write(string message)
        {
            try
            {
                // Forces the lazy start before the enqueue, so the first line always has a drain
                // thread to consume it.
                _ = _thread.Value;
                // Timestamped at enqueue, not at write, so the time reflects the event even when
                // the drain lags. TryAdd returns false on a full queue or after CompleteAdding,
                // and the line is silently lost.
                _queue.TryAdd($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}");
            }
            catch
            {
                // Logging must never break the caller.
            }
        }

        private Thread Start()
        {
            // A background thread never keeps the process alive, so the ProcessExit handler is
            // what gives queued lines a chance to drain.
            var thread = new Thread(Drain) { IsBackground = true, Name = $"GcsXLog:{_namePrefix}" };
            thread.Start();
            try
            {
                // Flush what is queued before the process exits.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    // Completing the queue ends the consuming loop so Drain reaches its finally
                    // and disposes the writer. The one-second join caps how long exit waits.
                    try { _queue.CompleteAdding(); thread.Join(TimeSpan.FromSeconds(1)); }
                    catch { }
                };
            }
            catch { }
            return thread;
        }

        private void Drain()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GcsX", "settings", "logs");
            try { Directory.CreateDirectory(dir); } catch { }
            // Once per sink lifetime: the session tag names this launch's file.
            var path = Path.Combine(dir, $"{_namePrefix}_{LogRotation.SessionTag}.log");
            // Runs before this session's file exists, so it can keep up to KeepSessions older
            // files, plus the one opened below.
            LogRotation.KeepLatest(dir, $"{_namePrefix}_*.log", KeepSessions);
            StreamWriter? writer = null;
            long written = 0;
            bool capped = false;
            var sinceFlush = Stopwatch.StartNew();
            try
            {
                // Flush when the queue runs empty, when the cap is reached, or at least once a second.
                foreach (var line in _queue.GetConsumingEnumerable())
                {
                    // Once capped, lines are still taken off the queue and dropped, so producers
                    // keep finding room and never see a full queue.
                    if (capped) continue;
                    try
                    {
                        if (writer == null)
                        {
                            // Opened lazily on the first line, so a session that logs nothing
                            // creates no file. FileShare.ReadWrite lets the log be read while it
                            // is open.
                            writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 16 * 1024)) { AutoFlush = false };
                        }
                        writer.WriteLine(line);
                        // Counts UTF-16 chars, not encoded bytes, so the file can exceed
                        // MaxLogFileBytes when lines hold non-ASCII text. The check runs after the
                        // write, so the last line can cross the cap too.
                        written += line.Length + Environment.NewLine.Length;
                        if (written >= MaxLogFileBytes)
                        {
                            writer.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [Log] size cap ({MaxLogFileBytes} bytes) reached — {_namePrefix} logging stopped for this session.");
                            capped = true;
                        }
                        // Flushing on an empty queue shows a quiet burst at once, and the
                        // one-second check bounds loss under a steady stream.
                        if (capped || _queue.Count == 0 || sinceFlush.ElapsedMilliseconds >= 1000)
                        {
                            writer.Flush();
                            sinceFlush.Restart();
                        }
                    }
                    catch
                    {
                        // Disk/permission error: drop the line, keep draining so producers stay bounded.
                    }
                }
            }
            finally
            {
                // Reached only after CompleteAdding ends the loop, or when the enumeration throws.
                try { writer?.Flush(); writer?.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Interpolated string handler for verbose (per-frame hot-path) log messages: when
    /// verbose logging is off it builds no string — the interpolation arguments are not
    /// evaluated and no DefaultInterpolatedStringHandler buffer is allocated. When on, it
    /// produces the usual interpolated string via an inner handler.
    /// </summary>
    [System.Runtime.CompilerServices.InterpolatedStringHandler]
    internal ref struct VerboseLogHandler
    {
        private System.Runtime.CompilerServices.DefaultInterpolatedStringHandler _inner;
        internal bool IsEnabled { get; }

        public VerboseLogHandler(int literalLength, int formattedCount, out bool shouldAppend)
        {
            // Reporting shouldAppend = false makes the compiler skip every Append call, so
            // argument expressions are never evaluated.
            if (!VerboseLoggingEnabled)
            {
                // A default inner handler is never used while IsEnabled is false. Callers must
                // check IsEnabled before ToStringAndClear.
                _inner = default;
                IsEnabled = false;
                shouldAppend = false;
                return;
            }
            _inner = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(literalLength, formattedCount);
            IsEnabled = true;
            shouldAppend = true;
        }

        internal string ToStringAndClear() => _inner.ToStringAndClear();

        public void AppendLiteral(string value) => _inner.AppendLiteral(value);
        public void AppendFormatted<T>(T value) => _inner.AppendFormatted(value);
        public void AppendFormatted<T>(T value, string? format) => _inner.AppendFormatted(value, format);
        public void AppendFormatted<T>(T value, int alignment) => _inner.AppendFormatted(value, alignment);
        public void AppendFormatted<T>(T value, int alignment, string? format) => _inner.AppendFormatted(value, alignment, format);
        public void AppendFormatted(string? value) => _inner.AppendFormatted(value);
        public void AppendFormatted(string? value, int alignment = 0, string? format = null) => _inner.AppendFormatted(value, alignment, format);
        public void AppendFormatted(object? value, int alignment = 0, string? format = null) => _inner.AppendFormatted(value, alignment, format);
        public void AppendFormatted(ReadOnlySpan<char> value) => _inner.AppendFormatted(value);
        public void AppendFormatted(ReadOnlySpan<char> value, int alignment = 0, string? format = null) => _inner.AppendFormatted(value, alignment, format);
    }
}
