using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MAVLink;

namespace GcsX.Services
{
    /// <summary>
    /// Replays a MAVLink telemetry log (.tlog) through a dispatch callback.
    /// Load builds a per-kind index (message id, system, component) used to
    /// restore state on seeks; playback is wall-clock paced at the capture
    /// rate with a speed multiplier, runs on a background thread, and
    /// supports play / pause / stop / seek.
    ///
    /// <para>Offsets are measured from the first packet whose timestamp is
    /// after <see cref="MinPlausibleStamp"/>; packets without a usable
    /// timestamp keep the previous offset and play back unpaced.</para>
    /// </summary>
    public sealed class TlogPlayer : IReplaySource
    {
        public enum PlayState { Empty, Stopped, Playing, Paused, Finished }

        private const int MessageHistoryLimit = 100;

        private readonly Action<MAVLink.MAVLinkMessage> _dispatch;
        private readonly object _lock = new object();

        /// <summary>
        /// Parallel to _messages. Load keeps it non-decreasing, which both binary searches depend
        /// on.
        /// </summary>
        private double[] _offsets = Array.Empty<double>();       // ascending
        private MAVLink.MAVLinkMessage[] _messages = Array.Empty<MAVLink.MAVLinkMessage>();
        /// <summary>
        /// For each (msgId, sys, comp), the indices into _messages in file order. Because _offsets
        /// is non-decreasing, each list is also ordered by offset.
        /// </summary>
        private Dictionary<(uint msgId, byte sys, byte comp), int[]> _byKind = new();

        private Thread? _thread;
        /// <summary>
        /// Each run thread keeps the token it was started with and exits as soon as it differs.
        /// Pause, Stop, Play and Dispose retire any old thread this way without joining it.
        /// </summary>
        private int _runToken;          // bumped to retire a run thread
        private int _index;             // next packet to dispatch
        /// <summary>
        /// Virtual position is _basePos + (now − _baseWallMs) × _speed while playing. For example,
        /// base 10 s at 2× after 3 s of wall time gives 16 s.
        /// </summary>
        private double _basePos;        // virtual position at (_baseWall)
        private long _baseWallMs;
        private double _speed = 1.0;

        // Observable mirror of the run loop's virtual clock (updated under
        // _lock), so the UI slider can follow playback. _position reflects
        // the last reseat, so Pause/Stop/Seek all keep it accurate.
        private double _position;
        public double PositionSeconds { get { lock (_lock) return _position; } }
        public double DurationSeconds
        {
            get { lock (_lock) return _offsets.Length == 0 ? 0 : _offsets[^1]; }
        }

        private PlayState _state = PlayState.Empty;

        public DateTime StartTimeUtc { get; private set; }

        /// <summary>Panel suffix for a replayed .tlog (implements
        /// <see cref="IReplaySource"/>).</summary>
        public string KindLabel => "tlog";
        /// <summary>Fires synchronously on the caller's thread in
        /// <see cref="ApplyStateAt"/>, outside the lock, before the
        /// restored state packets dispatch, so listeners can clear
        /// accumulated state first. Arguments: (seconds, rebuildHistory).</summary>
        public event Action<double, bool>? StateReset;

        public PlayState State { get { lock (_lock) return _state; } }
        public bool IsPlaying { get { lock (_lock) return _state == PlayState.Playing; } }
        public bool HasLog { get { lock (_lock) return _messages.Length > 0; } }
        public int PacketCount { get { lock (_lock) return _messages.Length; } }

        public double Speed
        {
            get { lock (_lock) return _speed; }
            set
            {
                var v = Math.Clamp(value, 0.1, 32.0);
                lock (_lock)
                {
                    // Rebase before changing speed, so the time already elapsed counts at the old
                    // rate and the position does not jump.
                    if (_speed == v)
                        return;
                    RebaseClockLocked();
                    _speed = v;
                }
            }
        }

        public TlogPlayer(Action<MAVLink.MAVLinkMessage> dispatch)
        {
            _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
        }

        /// <summary>
        /// Reads the whole log, pairs each packet with its playback offset
        /// and builds the per-kind index. Throws on an unreadable file or
        /// a log with no MAVLink packets.
        /// </summary>
        public void Load(string path)
        {
            // Stops any current playback before reading; the old log stays loaded until the new
            // one has been fully parsed.
            Stop();
            var offsets = new List<double>();
            var messages = new List<MAVLinkMessage>();
            var start = default(DateTime);
            var byKind = new Dictionary<(uint, byte, byte), List<int>>();

            // The new log is built into locals and swapped in under the lock, so a failed read
            // leaves the previous log in place (already stopped).
            using (var fs = File.OpenRead(path))
            {
                var mp = new MavlinkParse(true);
                var anchor = default(DateTime);
                bool anchored = false;
                double lastOffset = 0;
                while (true)
                {
                    MAVLinkMessage? m;
                    try
                    {
                        m = mp.ReadPacket(fs);
                    }
                    catch (EndOfStreamException)
                    {
                        break;
                    }
                    catch (TimeoutException)
                    {
                        break;
                    }
                    if (m == null)
                    {
                        // A null packet at the end of the file ends the
                        // read; elsewhere reading goes on.
                        if (fs.Position >= fs.Length) break;
                        continue;
                    }

                    double offset;
                    var rx = m.rxtime;
                    // Only a plausible stamp that is not earlier than the anchor advances the
                    // clock, so clock jumps backwards never reorder playback.
                    if (rx > MinPlausibleStamp && (!anchored || rx >= anchor))
                    {
                        if (!anchored)
                        {
                            anchor = rx;
                            anchored = true;
                            start = rx.ToUniversalTime();
                        }
                        offset = (rx - anchor).TotalSeconds;
                    }
                    else
                    {
                        // No usable timestamp (implausible or before the
                        // anchor): hold the previous offset so packets play
                        // back unpaced, in file order.
                        offset = lastOffset;
                    }
                    // This guard matters when a later stamp is behind lastOffset but still at or
                    // after the anchor; offsets must stay non-decreasing for the searches.
                    if (offset < lastOffset) offset = lastOffset; // keep ascending
                    lastOffset = offset;

                    offsets.Add(offset);
                    messages.Add(m);
                }
            }

            if (messages.Count == 0)
                throw new InvalidDataException("No MAVLink packets found in the telemetry log.");

            for (int i = 0; i < messages.Count; i++)
            {
                var msg = messages[i];
                var key = (msg.msgid, msg.sysid, msg.compid);
                if (!byKind.TryGetValue(key, out var list))
                {
                    list = new List<int>();
                    byKind[key] = list;
                }
                list.Add(i);
            }

            lock (_lock)
            {
                _offsets = offsets.ToArray();
                _messages = messages.ToArray();
                _byKind = new Dictionary<(uint, byte, byte), int[]>(byKind.Count);
                foreach (var kv in byKind)
                    _byKind[kv.Key] = kv.Value.ToArray();
                _index = 0;
                _basePos = 0;
                _position = 0;
                _baseWallMs = Environment.TickCount64;
                _state = PlayState.Stopped;
                StartTimeUtc = start;
            }
        }

        /// <summary>Starts (or resumes) playback from the current position.</summary>
        public void Play()
        {
            int token;
            lock (_lock)
            {
                if (_messages.Length == 0 || _state == PlayState.Playing)
                    return;
                // Play at or past the end restarts from zero rather than finishing at once.
                if (_state == PlayState.Finished || _position >= DurationLocked())
                    SeekLocked(0);
                _basePos = _position;
                _baseWallMs = Environment.TickCount64;
                _state = PlayState.Playing;
                token = ++_runToken;
                _thread = new Thread(() => Run(token))
                {
                    IsBackground = true,
                    Name = "TlogPlayer"
                };
                _thread.Start();
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (_state != PlayState.Playing)
                    return;
                RebaseClockLocked();
                _state = PlayState.Paused;
                // Bumping the token after the state change makes the run thread exit on its next
                // lock.
                _runToken++;
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _runToken++;
                if (_messages.Length == 0)
                {
                    _state = PlayState.Empty;
                    return;
                }
                SeekLocked(0);
                _state = PlayState.Stopped;
            }
        }

        public void Seek(double seconds)
        {
            lock (_lock)
            {
                if (_messages.Length == 0)
                    return;
                SeekLocked(seconds);
            }
        }

        /// <summary>
        /// Restores the state at a playback position: the most recent
        /// sample of every message kind at or before
        /// <paramref name="seconds"/> is dispatched once, in file order, so
        /// a seek never blanks the UI waiting for the next packet. When
        /// <paramref name="rebuildHistory"/> is true, STATUSTEXT
        /// additionally replays up to the last
        /// <see cref="MessageHistoryLimit"/> messages. File-transfer
        /// packets are never replayed.
        /// </summary>
        public void ApplyStateAt(double seconds, bool rebuildHistory)
        {
            // Messages are collected under the lock and dispatched after it is released, so
            // handlers can call back into the player without deadlocking.
            var toSend = new List<MAVLink.MAVLinkMessage>();
            lock (_lock)
            {
                if (_messages.Length == 0)
                    return;
                double s = Math.Clamp(seconds, 0, DurationLocked());
                // SortedSet yields message indices in ascending order, so restored packets
                // dispatch in their original file order across all kinds.
                var chosen = new System.Collections.Generic.SortedSet<int>();
                foreach (var kv in _byKind)
                {
                    if (IsExcludedFromStateRestore(kv.Key.msgId))
                        continue;
                    int li = LastAtOrBefore(kv.Value, s);
                    if (li < 0)
                        continue;
                    chosen.Add(kv.Value[li]);
                    if (rebuildHistory && kv.Key.msgId == (uint)MAVLink.MAVLINK_MSG_ID.STATUSTEXT)
                    {
                        // For example, with li = 250 and a limit of 100, entries 151 through 250
                        // are chosen.
                        int from = Math.Max(0, li - MessageHistoryLimit + 1);
                        for (int i = from; i < li; i++)
                            chosen.Add(kv.Value[i]);
                    }
                }
                foreach (int i in chosen)
                    toSend.Add(_messages[i]);
            }
            // Receives the unclamped seconds, not the clamped s.
            StateReset?.Invoke(seconds, rebuildHistory);
            foreach (var m in toSend)
            {
                // A failing handler must not stop the remaining restored packets.
                try { _dispatch(m); } catch { }
            }
        }

        private static bool IsExcludedFromStateRestore(uint msgId)
            => msgId == (uint)MAVLink.MAVLINK_MSG_ID.FILE_TRANSFER_PROTOCOL;

        /// <summary>
        /// Index into <paramref name="indices"/> of the last packet of one
        /// kind whose offset is at or before <paramref name="target"/>; -1
        /// when the kind starts later.
        /// </summary>
        private int LastAtOrBefore(int[] indices, double target)
        {
            int lo = 0, hi = indices.Length - 1, found = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (_offsets[indices[mid]] <= target)
                {
                    found = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return found;
        }

        /// <summary>
        /// Caller holds _lock. Positions the run loop at the first packet with offset ≥ s, so
        /// packets sharing that exact offset are dispatched again.
        /// </summary>
        private void SeekLocked(double seconds)
        {
            double dur = DurationLocked();
            double s = Math.Clamp(seconds, 0, dur);
            _index = LowerBound(_offsets, s);
            _basePos = s;
            _baseWallMs = Environment.TickCount64;
            _position = s;
            // Seeking back from Finished leaves the player Paused, so Play resumes from the new
            // point instead of restarting at zero.
            if (_state == PlayState.Finished && s < dur)
                _state = PlayState.Paused;
        }

        private void Run(int token)
        {
            while (true)
            {
                MAVLinkMessage? toSend = null;
                int sleepMs = 5;
                lock (_lock)
                {
                    // Checked on every iteration, so a retired or paused thread stops before it
                    // dispatches anything more.
                    if (token != _runToken || _state != PlayState.Playing)
                        break;
                    double dur = DurationLocked();
                    double vpos = CurrentVirtualLocked();
                    _position = Math.Min(vpos, dur);
                    // Packets that are already due are sent one per iteration with no sleep, which
                    // lets playback catch up after a stall or a seek.
                    if (_index < _messages.Length && _offsets[_index] <= vpos)
                    {
                        toSend = _messages[_index];
                        _index++;
                    }
                    else if (_index >= _messages.Length)
                    {
                        _state = PlayState.Finished;
                        _basePos = dur;
                        _position = dur;
                        break;
                    }
                    else
                    {
                        // Sleep until the next packet is due, wall-clock.
                        double wait = (_offsets[_index] - vpos) / Math.Max(_speed, 0.0001) * 1000.0;
                        // Capped at 50 ms so pause, seek and speed changes take effect quickly; at
                        // least 1 ms so the loop never spins.
                        sleepMs = (int)Math.Clamp(wait, 1, 50);
                    }
                }

                if (toSend != null)
                {
                    // Dispatched outside the lock. A throwing handler is ignored so that playback
                    // continues.
                    try { _dispatch(toSend); } catch { }
                }
                else
                {
                    Thread.Sleep(sleepMs);
                }
            }
        }

        private double CurrentVirtualLocked()
        {
            if (_state != PlayState.Playing)
                return _basePos;
            double elapsed = (Environment.TickCount64 - _baseWallMs) / 1000.0;
            return _basePos + elapsed * _speed;
        }

        private void RebaseClockLocked()
        {
            _basePos = CurrentVirtualLocked();
            _baseWallMs = Environment.TickCount64;
            _position = _basePos;
        }

        private double DurationLocked() => _offsets.Length == 0 ? 0 : _offsets[^1];

        /// <summary>
        /// First index whose offset is ≥ target, or offsets.Length when every offset is smaller.
        /// </summary>
        private static int LowerBound(double[] offsets, double target)
        {
            int lo = 0, hi = offsets.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (offsets[mid] < target)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _runToken++;
                _state = PlayState.Empty;
                _offsets = Array.Empty<double>();
                _messages = Array.Empty<MAVLink.MAVLinkMessage>();
                _byKind = new Dictionary<(uint, byte, byte), int[]>();
            }
        }

        /// <summary>
        /// Stamps at or before this are treated as missing, for example a default or zero rxtime.
        /// </summary>
        private static readonly DateTime MinPlausibleStamp = new DateTime(2000, 1, 1);
    }
}
