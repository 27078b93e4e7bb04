using System;
using System.Buffers.Binary;
using System.IO;

namespace GcsX.Services
{
    /// <summary>
    /// Records incoming MAVLink packets to a .tlog file: every packet
    /// preceded by its UTC arrival time as 8 big-endian bytes
    /// (microseconds since the Unix epoch).
    /// <para>Disk safety: space is checked before writes are accepted and
    /// periodically while recording, files roll over by size and duration,
    /// and an I/O error stops the recording cleanly (via
    /// <see cref="RecordingFailed"/>) instead of throwing to the
    /// writer.</para>
    /// </summary>
    public sealed class TlogRecorder : IDisposable
    {
        private readonly object _lock = new object();
        private readonly byte[] _stamp = new byte[8];
        private FileStream? _file;
        private BufferedStream? _buffer;
        private string? _basePath;
        private long _segmentBytes;
        private DateTime _segmentStartedUtc;
        private long _lastFlushTicks;
        private long _nextFreeSpaceCheckBytes;

        public bool IsRecording { get; private set; }
        /// <summary>Path of the segment currently being written.</summary>
        public string? CurrentPath { get; private set; }
        public long BytesWritten { get; private set; }
        public long PacketsWritten { get; private set; }
        /// <summary>1-based index of the segment being written.</summary>
        public int SegmentIndex { get; private set; }

        /// <summary>Fires (with a status-log-ready message) once when the
        /// recording is stopped unilaterally due to a write failure. Fires
        /// on the writing thread; the caller marshals as needed.</summary>
        public event Action<string>? RecordingFailed;

        public const long MinimumFreeBytesToStart = 512L * 1024 * 1024;      // refuse to start below
        public const long MinimumFreeBytesToContinue = 128L * 1024 * 1024;   // auto-stop below
        public const long MaxSegmentBytes = 64L * 1024 * 1024;               // roll over size
        public static readonly TimeSpan MaxSegmentDuration = TimeSpan.FromHours(1); // roll over time

        private const int FlushIntervalMs = 2000;
        private const long FreeSpaceCheckIntervalBytes = 4L * 1024 * 1024;

        /// <summary>
        /// Opens <paramref name="path"/> for writing. Throws before opening
        /// anything when the volume does not have
        /// <see cref="MinimumFreeBytesToStart"/> free — the caller surfaces
        /// the exception message to the operator.
        /// </summary>
        public void Start(string path)
        {
            lock (_lock)
            {
                var free = GetFreeBytes(path);
                // A null result (free space unknown) does not block the start.
                if (free is long f && f < MinimumFreeBytesToStart)
                    throw new IOException(
                        $"Not enough free space to record telemetry: " +
                        $"{Mb(f)} available, {Mb(MinimumFreeBytesToStart)} required.");
                // Any previous recording is closed only after the space check passes, so a refused
                // start leaves it running.
                StopLocked();
                _basePath = path;
                SegmentIndex = 1;
                BytesWritten = 0;
                PacketsWritten = 0;
                OpenSegmentLocked(path);
                IsRecording = true;
            }
        }

        /// <summary>
        /// Appends one packet (timestamp + raw bytes). Cheap no-op when not
        /// recording. On a write failure or a volume that is nearly full the
        /// recording stops itself and <see cref="RecordingFailed"/> fires.
        /// </summary>
        public void Write(byte[] packetBytes, int length)
        {
            // IsRecording is read without the lock as a fast path; the null check on _buffer under
            // the lock is what guards the write.
            if (!IsRecording || packetBytes == null || length <= 0)
                return;

            string? failure = null;
            lock (_lock)
            {
                if (_buffer == null)
                    return;
                try
                {
                    // Millisecond precision scaled to microseconds, so the last three digits are
                    // always zero.
                    long us = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;
                    BinaryPrimitives.WriteInt64BigEndian(_stamp, us);
                    _buffer.Write(_stamp, 0, 8);
                    _buffer.Write(packetBytes, 0, length);
                    BytesWritten += 8 + length;
                    PacketsWritten++;
                    _segmentBytes += 8 + length;

                    long now = Environment.TickCount64;
                    // Flushing every 2 s limits how much data an abrupt exit can lose without
                    // flushing on every packet.
                    if (now - _lastFlushTicks >= FlushIntervalMs)
                    {
                        _buffer.Flush();
                        _lastFlushTicks = now;
                    }

                    // A roll-over already checks free space, so the periodic check runs only when
                    // no roll happens.
                    if (_segmentBytes >= MaxSegmentBytes
                        || DateTime.UtcNow - _segmentStartedUtc >= MaxSegmentDuration)
                    {
                        failure = RollSegmentLocked();
                    }
                    else if (BytesWritten >= _nextFreeSpaceCheckBytes)
                    {
                        // With a 4 MB interval, the volume is queried about once per 4 MB written,
                        // not on every packet.
                        _nextFreeSpaceCheckBytes = BytesWritten + FreeSpaceCheckIntervalBytes;
                        failure = CheckFreeSpaceLocked();
                    }
                }
                catch (Exception ex)
                {
                    StopLocked();
                    failure = "Telemetry log write failed — recording stopped: " + ex.Message;
                }
            }
            // Raised outside the lock, so handlers can call Stop or Start without deadlocking.
            if (failure != null)
                RecordingFailed?.Invoke(failure);
        }

        /// <summary>
        /// Closes the current segment and opens the next one. Returns null
        /// on success; otherwise recording is stopped and a status message
        /// is returned. Caller holds the lock.
        /// </summary>
        private string? RollSegmentLocked()
        {
            // The old segment is closed before the space check, so a nearly full disk still leaves
            // the finished segment flushed.
            CloseFileLocked();
            var message = CheckFreeSpaceLocked();
            if (message != null)
                return message;

            SegmentIndex++;
            var next = SegmentPath(_basePath!, SegmentIndex);
            try
            {
                OpenSegmentLocked(next);
                return null;
            }
            catch (Exception ex)
            {
                StopLocked();
                return $"Telemetry log could not roll over to {Path.GetFileName(next)} — recording stopped: {ex.Message}";
            }
        }

        /// <summary>
        /// Null when there is room to keep recording; otherwise stops the
        /// recording and returns the status-log message. Caller holds the
        /// lock.
        /// </summary>
        private string? CheckFreeSpaceLocked()
        {
            // Checks the volume of the base path; all segments share its directory.
            var free = GetFreeBytes(_basePath ?? CurrentPath ?? "");
            if (free is long f && f < MinimumFreeBytesToContinue)
            {
                StopLocked();
                return $"Disk almost full ({Mb(f)} free) — telemetry log stopped after {Mb(BytesWritten)}.";
            }
            return null;
        }

        /// <summary>
        /// Stops recording and closes the file.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
                StopLocked();
        }

        /// <summary>
        /// FileMode.Create truncates an existing file with the same name. FileShare.Read lets other
        /// tools read the segment while it is being written.
        /// </summary>
        private void OpenSegmentLocked(string path)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            _file = new FileStream(
                path, FileMode.Create, FileAccess.Write, FileShare.Read);
            _buffer = new BufferedStream(_file, 1 << 16);
            CurrentPath = path;
            _segmentBytes = 0;
            _segmentStartedUtc = DateTime.UtcNow;
            _lastFlushTicks = Environment.TickCount64;
            // BytesWritten spans all segments, so the next check is scheduled relative to the
            // running total.
            _nextFreeSpaceCheckBytes = BytesWritten + FreeSpaceCheckIntervalBytes;
        }

        private void CloseFileLocked()
        {
            // Errors are swallowed, so closing never throws from inside a failure path.
            try { _buffer?.Flush(); } catch (Exception) { }
            try { _buffer?.Dispose(); } catch { }
            try { _file?.Dispose(); } catch { }
            _buffer = null;
            _file = null;
        }

        /// <summary>
        /// Marks the recording stopped and flushes/closes the file. Caller
        /// holds the lock.
        /// </summary>
        private void StopLocked()
        {
            IsRecording = false;
            CloseFileLocked();
        }

        /// <summary>
        /// Segment 1 keeps the user-chosen path; later segments get a
        /// <c>_partN</c> suffix in the same directory.
        /// </summary>
        private static string SegmentPath(string basePath, int segment)
        {
            if (segment <= 1)
                return basePath;
            var dir = Path.GetDirectoryName(basePath);
            var name = Path.GetFileNameWithoutExtension(basePath);
            var ext = Path.GetExtension(basePath);
            var part = $"{name}_part{segment}{ext}";
            return string.IsNullOrEmpty(dir) ? part : Path.Combine(dir, part);
        }

        /// <summary>
        /// Null when the free space cannot be determined, for example a relative root-less path or
        /// a network share that DriveInfo rejects. Callers treat null as "no limit".
        /// </summary>
        private static long? GetFreeBytes(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return null;
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root))
                    return null;
                return new DriveInfo(root).AvailableFreeSpace;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Whole megabytes; 536870912 bytes is shown as "512 MB".
        /// </summary>
        private static string Mb(long bytes) => $"{bytes / 1024.0 / 1024.0:F0} MB";

        public void Dispose()
        {
            Stop();
        }
    }
}
