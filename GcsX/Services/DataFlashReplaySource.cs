/*
 * Replays a DataFlash log as a stream of MAVLink messages, as if they came from a live vehicle.
 * ChannelBuilder turns each message kind the log can supply into a Channel: a sorted time axis
 * plus a builder that frames the message for a given row. TryCreate measures the combined time
 * span of all channels. Play then starts a background thread that ticks at a fixed rate. Each tick
 * works out the virtual position from the wall clock and the speed, picks the rows crossed since
 * the last tick, and dispatches them in log-time order. Playback state is shared under _lock, and
 * _dispatchLock keeps a tick and an ApplyStateAt from interleaving their dispatches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GcsX.Utils;
using MAVLink;

namespace GcsX.Services
{
    /// <summary>A <see cref="IReplaySource"/> over a DataFlash log: the same telemetry messages the
    /// live link emits, rebuilt from the log's rows and dispatched at the log's own pace. Frames are
    /// encoded with the wire parser so the app's existing dispatch applies unchanged. A message kind
    /// whose log fields are missing is simply not produced.
    /// </summary>
    public sealed class DataFlashReplaySource : IReplaySource, IDisposable
    {
        /// <summary>
        /// One stream per message kind. Its Times must be ascending because LastAtOrBefore
        /// binary-searches them, and LastIndex remembers the newest row already dispatched so later
        /// ticks only send rows past it.
        /// </summary>
        private sealed class Channel
        {
            public required string Name { get; init; }
            /// <summary>Monotonic row times (log seconds); one per emitted message.</summary>
            public required double[] Times { get; init; }
            /// <summary>Builds the message for row <c>i</c> at virtual time <c>t</c> (interpolated
            /// where needed).</summary>
            public required Func<int, double, MAVLinkMessage?> Build { get; init; }
            /// <summary>Text streams (STATUSTEXT) are re-emitted for the whole newly played window
            /// rather than a single row, so messages dated between ticks aren't lost.</summary>
            public bool IsHistory { get; init; }
            /// <summary>Highest index with Times[i] &lt;= t (-1 when none).</summary>
            public int LastAtOrBefore(double t)
            {
                // Binary search over the time axis. Example: Times = [1.0, 2.0, 3.0] and t = 2.5.
                // mid=1 gives 2.0 <= 2.5, so result=1 and lo=2. Then mid=2 gives 3.0 > 2.5, so
                // hi=1 and the loop ends, returning 1. An empty axis gives hi = -1, so the loop
                // never runs and -1 comes back.
                int lo = 0, hi = Times.Length - 1, result = -1;
                while (lo <= hi)
                {
                    // lo and hi are never negative inside the loop, so the shift is a plain
                    // halving.
                    int mid = (lo + hi) >> 1;
                    if (Times[mid] <= t) { result = mid; lo = mid + 1; }
                    else hi = mid - 1;
                }
                return result;
            }

            /// <summary>
            /// Read and written only under the owner's _lock. -1 means nothing has been sent since
            /// construction or the last seek, so the next tick sends the row current at that
            /// moment.
            /// </summary>
            public int LastIndex = -1;
        }

        /// <summary>
        /// Gives a tick period of 1000 / 25 = 40 ms in Run.
        /// </summary>
        private const int TickHz = 25;
        /// <summary>Most text rows re-emitted at once from a history stream.</summary>
        private const int MessageHistoryLimit = 100;

        private readonly Action<MAVLinkMessage> _dispatch;
        private readonly Channel[] _channels;
        /// <summary>
        /// Earliest row time across all channels. Positions and durations are relative to it, and
        /// each lookup converts back with tActual = position + _t0.
        /// </summary>
        private readonly double _t0;
        private readonly double _duration;

        /// <summary>
        /// Returns null for a null log, for a log with no usable channel, or for a span of zero or
        /// less. Example: channels covering 10.0–70.0 s and 12.0–65.0 s give t0 = 10 and a duration
        /// of 60.
        /// </summary>
        public static DataFlashReplaySource? TryCreate(LogData log, Action<MAVLinkMessage> dispatch)
        {
            if (log == null) return null;
            var channels = new ChannelBuilder(log).Build();
            if (channels.Length == 0) return null;
            double t0 = double.MaxValue, t1 = double.MinValue;
            foreach (var ch in channels)
            {
                // Skips empty axes so Times[0] and Times[^1] are only read when a row exists.
                if (ch.Times.Length == 0) continue;
                t0 = Math.Min(t0, ch.Times[0]);
                t1 = Math.Max(t1, ch.Times[^1]);
            }
            // t0 still equal to MaxValue means no channel had rows. t1 <= t0 rejects a log whose
            // rows all share one instant.
            if (t0 == double.MaxValue || t1 <= t0) return null;
            return new DataFlashReplaySource(dispatch, channels, t0, t1 - t0);
        }

        private DataFlashReplaySource(Action<MAVLinkMessage> dispatch, Channel[] channels, double t0, double duration)
        {
            _dispatch = dispatch;
            _channels = channels;
            _t0 = t0;
            _duration = duration;
        }

        public bool HasLog => _channels.Length > 0 && _duration > 0;
        /// <summary>
        /// Read under _lock because the playback thread clears _playing when it reaches the end.
        /// </summary>
        public bool IsPlaying { get { lock (_lock) return _playing; } }
        public double DurationSeconds => _duration;
        public double PositionSeconds { get { lock (_lock) return _position; } }
        public string KindLabel => "DataFlash";

        private readonly object _lock = new();
        /// <summary>Held by a playback tick and by ApplyStateAt from picking their rows to their
        /// last dispatch, so the two never interleave their messages.</summary>
        private readonly object _dispatchLock = new();
        private double _speed = 1.0;
        public double Speed
        {
            get { lock (_lock) return _speed; }
            set
            {
                // Clamped before locking. Example: 100 becomes 32.0, and 0 becomes 0.1.
                double s = Math.Clamp(value, 0.1, 32.0);
                lock (_lock)
                {
                    if (_speed == s) return;
                    // Folds the time elapsed at the old speed into _basePos before the speed
                    // changes. Example: base 10 s plus 4 wall seconds at 1x rebases to 14 s, and
                    // 2x then runs on from 14. Without this step, the whole 4 s would be recounted
                    // at the new speed and the position would jump to 18.
                    RebaseLocked();
                    _speed = s;
                }
            }
        }

        /// <summary>
        /// While playing, the virtual position is _basePos + (now − _baseWallMs) × _speed.
        /// _position is the last value a tick, seek or rebase stored, and it is what
        /// PositionSeconds reports.
        /// </summary>
        private double _basePos, _position;
        private long _baseWallMs;
        private bool _playing;
        /// <summary>
        /// Each Play captures a fresh token for its thread. Pause, Stop and Dispose bump it, so a
        /// thread from an earlier Play exits at its next tick check even if playback has restarted.
        /// </summary>
        private int _runToken;
        private Thread? _thread;

        public event Action<double, bool>? StateReset;

        /// <summary>
        /// Does nothing without a usable log or when already playing. Every Play starts a new
        /// thread, and any older thread is retired by the token change.
        /// </summary>
        public void Play()
        {
            int token;
            lock (_lock)
            {
                if (!HasLog || _playing) return;
                // A finished playback leaves the position pinned at the duration, so pressing Play
                // again restarts from zero. SeekLocked also clears every LastIndex.
                if (_position >= _duration) SeekLocked(0);
                _basePos = _position;
                // TickCount64 is a monotonic millisecond counter, so wall-clock changes don't move
                // the replay.
                _baseWallMs = Environment.TickCount64;
                _playing = true;
                token = ++_runToken;
                _thread = new Thread(() => Run(token)) { IsBackground = true, Name = "DataFlashReplay" };
                _thread.Start();
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (!_playing) return;
                // Must run before _playing is cleared, because CurrentVirtualLocked returns the
                // frozen _basePos once playback stops, which would lose the time played since the
                // last rebase.
                RebaseLocked();
                _playing = false;
                _runToken++;
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _runToken++;
                _playing = false;
                // Only resets the position and channel cursors; it neither dispatches messages nor
                // raises StateReset.
                SeekLocked(0);
            }
        }

        public void Seek(double seconds)
        {
            lock (_lock) SeekLocked(seconds);
        }

        /// <summary>
        /// Clamps to 0.._duration and restarts the wall-clock base. Clearing LastIndex makes the
        /// next tick resend each channel's current row even if it has the same index as before. No
        /// messages are sent here; ApplyStateAt does that.
        /// </summary>
        private void SeekLocked(double seconds)
        {
            double p = Math.Clamp(seconds, 0.0, _duration);
            _basePos = p;
            _position = p;
            _baseWallMs = Environment.TickCount64;
            foreach (var ch in _channels) ch.LastIndex = -1;
        }

        private void RebaseLocked()
        {
            _basePos = CurrentVirtualLocked();
            _baseWallMs = Environment.TickCount64;
            _position = _basePos;
        }

        /// <summary>
        /// Example: base 5 s, 2000 ms elapsed, speed 4 gives 5 + 2 × 4 = 13 s. The result can pass
        /// _duration; Run clamps it.
        /// </summary>
        private double CurrentVirtualLocked()
        {
            if (!_playing) return _basePos;
            double wall = (Environment.TickCount64 - _baseWallMs) / 1000.0;
            return _basePos + wall * _speed;
        }

        /// <summary>Re-derive the state at <paramref name="seconds"/>, fire <see cref="StateReset"/>
        /// and dispatch each channel's message for that moment; with <paramref name="rebuildHistory"/>
        /// text streams also re-emit their recent history.</summary>
        public void ApplyStateAt(double seconds, bool rebuildHistory)
        {
            lock (_dispatchLock)
            {
                // The clamp keeps lookups inside the log. Example: seconds = −3 with _t0 = 100
                // looks up log time 100.
                double tActual = Math.Clamp(seconds, 0.0, _duration) + _t0;
                var pending = new List<(double t, MAVLinkMessage msg)>();
                // The rows are picked and LastIndex is recorded under the lock, as the playback
                // loop does, so neither thread sees the other's channels half updated.
                lock (_lock)
                {
                    foreach (var ch in _channels)
                    {
                        int li = ch.LastAtOrBefore(tActual);
                        if (li < 0) continue;
                        // History channels rebuild up to 100 rows ending at the current one.
                        // Example: li = 250 gives rows 151..250, and li = 30 gives rows 0..30.
                        // Every other channel rebuilds only row li.
                        int first = (ch.IsHistory && rebuildHistory) ? Math.Max(0, li - MessageHistoryLimit + 1) : li;
                        for (int i = first; i <= li; i++)
                        {
                            var m = ch.Build(i, tActual);
                            if (m != null) pending.Add((ch.Times[i], m));
                        }

                        // Marks these rows as sent, so the next playback tick only dispatches rows
                        // newer than the restored state.
                        ch.LastIndex = li;
                    }
                    // The stored position is the clamped value, while StateReset below receives
                    // the caller's unclamped seconds.
                    _position = Math.Clamp(seconds, 0.0, _duration);
                    _basePos = _position;
                    // Restarts the wall-clock base, so a running playback continues from the new
                    // position rather than from the old base.
                    _baseWallMs = Environment.TickCount64;
                }
                // Raised after the cursors are updated and before any rebuilt message is
                // dispatched, so listeners see the reset first. It runs outside _lock, so handlers
                // can read properties.
                StateReset?.Invoke(seconds, rebuildHistory);
                // OrderBy is stable, so messages with equal row times keep channel order. An
                // exception from one dispatch is swallowed so the remaining messages still go out.
                foreach (var (_, m) in pending.OrderBy(x => x.t))
                    try { _dispatch(m); } catch (Exception) { }
            }
        }

        private void Run(int token)
        {
            // With TickHz = 25 this is 40 ms. Math.Max keeps the sleep at least 1 ms.
            int tickMs = Math.Max(1, 1000 / TickHz);
            while (true)
            {
                double pos;
                bool ended = false;
                var pending = new List<(double t, MAVLinkMessage msg)>();
                // A tick holds _dispatchLock from reading the clock to its last dispatch, so an
                // ApplyStateAt (a seek) can't send its reset between this tick's rows.
                lock (_dispatchLock)
                {
                    lock (_lock)
                    {
                        // Exits when playback was paused, stopped or disposed, or when a newer
                        // Play has taken over.
                        if (token != _runToken || !_playing) break;
                        pos = CurrentVirtualLocked();
                        // Reaching the end stops playback and pins the position at the duration; this
                        // last tick still sends the rows up to the end. Play later restarts from zero
                        // when it finds the position there.
                        if (pos >= _duration)
                        {
                            pos = _duration;
                            _basePos = _duration;
                            _playing = false;
                            ended = true;
                        }

                        _position = pos;
                        double tActual = pos + _t0;
                        foreach (var ch in _channels)
                        {
                            int li = ch.LastAtOrBefore(tActual);
                            // A channel is skipped when it has no row yet or no row newer than the
                            // last one sent, so unchanged streams are not resent every tick.
                            if (li < 0 || li == ch.LastIndex) continue;
                            if (ch.IsHistory)
                            {
                                // Every message dated inside the window this tick just crossed goes out,
                                // not just the one at its right edge, capped at the history limit.
                                int from = Math.Max(ch.LastIndex + 1, li - MessageHistoryLimit + 1);
                                for (int i = from; i <= li; i++)
                                {
                                    var m = ch.Build(i, tActual);
                                    if (m != null) pending.Add((ch.Times[i], m));
                                }
                            }
                            else
                            {
                                // Only the newest crossed row is sent for ordinary streams.
                                // Example: at 32x a 40 ms tick covers 1.28 log seconds, so a 10 Hz
                                // stream crosses about 12 rows and only the last one goes out.
                                var m = ch.Build(li, tActual);
                                if (m != null) pending.Add((ch.Times[li], m));
                            }

                            ch.LastIndex = li;
                        }
                    }

                    // Dispatch happens after _lock is released, so properties and controls stay
                    // usable from dispatch handlers. _dispatchLock stays held, so a seek's reset
                    // can't land between this tick's rows.
                    foreach (var (_, m) in pending.OrderBy(x => x.t))
                        try { _dispatch(m); } catch (Exception) { }
                }

                // Checked after dispatch so the rows up to the end still go out before the thread
                // exits.
                if (ended) break;
                // Sleep jitter doesn't accumulate, because each tick recomputes the position from
                // the wall clock rather than adding a fixed step.
                Thread.Sleep(tickMs);
            }
        }

        public void Dispose()
        {
            // Stops the thread at its next token check without waiting for it to exit.
            lock (_lock) { _runToken++; _playing = false; }
        }

        /// <summary>Builds a channel per message kind the log supports.</summary>
        private sealed class ChannelBuilder
        {
            private readonly LogFieldMap _map;
            private readonly MavlinkParse _parse = new(false);
            /// <summary>
            /// One sequence counter shared by every frame this builder creates, in the order the
            /// builders run.
            /// </summary>
            private int _seq;

            public ChannelBuilder(LogData log)
            {
                _map = new LogFieldMap(log);
            }

            /// <summary>
            /// Channels are added in this fixed order, which also sets dispatch order for rows with
            /// equal times.
            /// </summary>
            public Channel[] Build()
            {
                var output = new List<Channel>();
                AddAttitude(output);
                AddPosition(output);
                AddVfrHud(output);
                AddBattery(output);
                AddHeartbeat(output);
                AddStatusTexts(output);
                AddVibration(output);
                AddEkf(output);
                AddRcAndServo(output);
                // Drops channels whose axis came out empty so playback never binary-searches an
                // empty array.
                return output.Where(c => c.Times.Length > 0).ToArray();
            }

            private static double Degrees(double v) => LogFieldMap.ToDegrees(v);

            /// <summary>
            /// The sequence is masked to a byte. Example: counter 256 gives sequence 0.
            /// </summary>
            private MAVLinkMessage Frame(MAVLink.MAVLINK_MSG_ID id, object payload) =>
                new(_parse.GenerateMAVLinkPacket20(id, payload, false, 1, 1, (byte)(_seq++ & 0xff)));

            /// <summary>
            /// Converts log seconds to milliseconds, clamped to the uint range. Example: 12.345 s
            /// gives 12345, and a negative time gives 0.
            /// </summary>
            private static uint BootMs(double logTimeSeconds) =>
                (uint)Math.Clamp(logTimeSeconds * 1000.0, 0.0, uint.MaxValue);

            // Log angles are in degrees; convert to radians (the on-wire unit).
            private void AddAttitude(List<Channel> into)
            {
                // Roll supplies the time axis and is read at its own row i. Pitch and yaw are
                // sampled at time t, so they need not share roll's row times. Example: roll 90°
                // gives about 1.5708 rad.
                var rSeries = _map.Roll;
                var pSeries = _map.Pitch;
                var yawSeries = _map.Yaw;
                if (rSeries == null || pSeries == null || yawSeries == null) return;
                into.Add(new Channel
                {
                    Name = "ATTITUDE", Times = rSeries.TimeAxis(),
                    Build = (i, t) => Frame(MAVLink.MAVLINK_MSG_ID.ATTITUDE, new mavlink_attitude_t
                    {
                        time_boot_ms = BootMs(rSeries.TimeAt(i)),
                        roll = (float)(rSeries.ValueAt(i) * Math.PI / 180.0),
                        pitch = (float)(pSeries.At(t, 0) * Math.PI / 180.0),
                        yaw = (float)(yawSeries.At(t, 0) * Math.PI / 180.0),
                    }),
                });
            }

            /// <summary>Absolute position from the canonical position fields, falling back to GPS;
            /// relative height from the log's relative-altitude source when present.</summary>
            private void AddPosition(List<Channel> into)
            {
                var lat = _map.PosLat;
                var lng = _map.PosLon;
                var alt = _map.PosAlt;
                var gLat = _map.GpsLat;
                var gLng = _map.GpsLon;
                var gAlt = _map.GpsAlt;
                var gStatus = _map.GpsStatus;
                var gSats = _map.GpsSats;
                var gHdop = _map.GpsHdop;
                var gSpd = _map.GpsSpeed;
                var gCourse = _map.GpsCourse;
                var relSrc = _map.RelativeAltitude;
                // Canonical position fields are used when both lat and lon exist. GPS is tried
                // only when they don't, and neither altitude nor relative altitude is required.
                if (lat != null && lng != null)
                {
                    into.Add(new Channel
                    {
                        Name = "GLOBAL_POSITION_INT", Times = lat.TimeAxis(),
                        Build = (i, t) => BuildGlobalPosition(lat.TimeAt(i), Degrees(lat.ValueAt(i)), Degrees(lng.At(t, 0)), alt?.At(t, 0) ?? 0.0, relSrc?.At(t, 0)),
                    });
                }
                else if (gLat != null && gLng != null)
                {
                    // GPS-only log: position comes from the GPS fix.
                    into.Add(new Channel
                    {
                        Name = "GLOBAL_POSITION_INT", Times = gLat.TimeAxis(),
                        Build = (i, t) => BuildGlobalPosition(gLat.TimeAt(i), Degrees(gLat.ValueAt(i)), Degrees(gLng.At(t, 0)), gAlt?.At(t, 0) ?? 0.0, relSrc?.At(t, 0)),
                    });
                }

                // Sent whenever GPS lat and lon exist, even when GLOBAL_POSITION_INT uses the
                // canonical fields.
                if (gLat != null && gLng != null)
                    into.Add(new Channel
                    {
                        Name = "GPS_RAW_INT", Times = gLat.TimeAxis(),
                        Build = (i, t) => Frame(MAVLink.MAVLINK_MSG_ID.GPS_RAW_INT, new mavlink_gps_raw_int_t
                        {
                            time_usec = (ulong)Math.Max(0.0, gLat.TimeAt(i) * 1e6),
                            lat = (int)Math.Round(Degrees(gLat.ValueAt(i)) * 1e7),
                            lon = (int)Math.Round(Degrees(gLng.At(t, 0)) * 1e7),
                            alt = (int)Math.Round((gAlt?.At(t, 0) ?? 0.0) * 1000.0),
                            eph = (ushort)Math.Clamp((gHdop?.At(t, 0) ?? 0.0) * 100.0, 0, 65535),
                            epv = 65535,
                            vel = (ushort)Math.Clamp((gSpd?.At(t, 0) ?? 0.0) * 100.0, 0, 65535),
                            cog = (ushort)Math.Clamp((gCourse?.At(t, 0) ?? 0.0) * 100.0, 0, 65535),
                            fix_type = (byte)Math.Clamp(gStatus?.At(t, 0) ?? 0.0, 0, 8),
                            satellites_visible = (byte)Math.Clamp(gSats?.At(t, 0) ?? 0.0, 0, 255),
                        }),
                    });
            }

            /// <summary>
            /// Scales to MAVLink integers. Example: 47.123° gives 471230000, and 123.4 m gives
            /// 123400 mm. Without a relative altitude, relative_alt repeats the absolute altitude,
            /// and hdg is 65535, the protocol's unknown value.
            /// </summary>
            private MAVLinkMessage BuildGlobalPosition(double time, double latDeg, double lonDeg, double altM, double? relAltM)
            {
                return Frame(MAVLink.MAVLINK_MSG_ID.GLOBAL_POSITION_INT, new mavlink_global_position_int_t
                {
                    time_boot_ms = BootMs(time),
                    lat = (int)Math.Round(latDeg * 1e7),
                    lon = (int)Math.Round(lonDeg * 1e7),
                    alt = (int)Math.Round(altM * 1000.0),
                    relative_alt = (int)Math.Round((relAltM ?? altM) * 1000.0),
                    hdg = 65535,
                });
            }

            /// <summary>Airspeed prefers the airspeed sensor, then TECS's value, then GPS ground
            /// speed.</summary>
            private void AddVfrHud(List<Channel> into)
            {
                var arsp = _map.Airspeed;
                var tecs = _map.TecsSpeed;
                var gSpd = _map.GpsSpeed;
                var alt = _map.CtunAlt;
                var climb = _map.CtunClimbCms;
                // The time axis is the first series present in this order, which differs from the
                // airspeed preference order. Climb comes from the log in cm/s and is divided by
                // 100. Example: 250 becomes 2.5 m/s.
                var tSeries = alt ?? climb ?? arsp ?? tecs ?? gSpd;
                if (tSeries == null) return;
                into.Add(new Channel
                {
                    Name = "VFR_HUD", Times = tSeries.TimeAxis(),
                    Build = (i, t) => Frame(MAVLink.MAVLINK_MSG_ID.VFR_HUD, new mavlink_vfr_hud_t
                    {
                        airspeed = (float)((arsp?.At(t, 0) ?? tecs?.At(t, 0) ?? gSpd?.At(t, 0)) ?? 0.0),
                        groundspeed = (float)(gSpd?.At(t, 0) ?? 0.0),
                        alt = (float)(alt?.At(t, 0) ?? 0.0),
                        climb = (float)((climb?.At(t, 0) ?? 0.0) / 100.0),
                    }),
                });
            }

            private void AddBattery(List<Channel> into)
            {
                var volt = _map.BatVolt;
                if (volt == null) return;
                var curr = _map.BatCurr;
                var used = _map.BatConsumed;
                into.Add(new Channel
                {
                    Name = "BATTERY_STATUS", Times = volt.TimeAxis(),
                    Build = (i, t) =>
                    {
                        // Unused cell slots hold 65535. The pack voltage goes in slot 0, capped at
                        // 65534 so it is never read as unused. Example: 12.6 V gives 12600. A
                        // missing current gives −0.01 × 100 = −1, and a missing consumed value
                        // gives −1.
                        var cells = new ushort[10];
                        for (int c = 0; c < cells.Length; c++) cells[c] = 65535;
                        cells[0] = (ushort)Math.Clamp(Math.Round(volt.ValueAt(i) * 1000.0), 0, 65534);
                        return Frame(MAVLink.MAVLINK_MSG_ID.BATTERY_STATUS, new mavlink_battery_status_t
                        {
                            id = 0,
                            voltages = cells,
                            voltages_ext = new ushort[4],
                            current_battery = (short)Math.Clamp(Math.Round((curr?.At(t, 0) ?? -0.01) * 100.0), -32768, 32767),
                            current_consumed = (int)Math.Round(used?.At(t, 0) ?? -1.0),
                            energy_consumed = -1,
                            temperature = 32767,
                            battery_remaining = -1,
                            time_remaining = 0,
                        });
                    },
                });
            }

            private void AddHeartbeat(List<Channel> into)
            {
                var mode = _map.ModeNum;
                var armEvents = _map.ArmEvents;
                // Needs either mode numbers or arm events. The axis merges both sources, and equal
                // times from the two sources stay as separate rows.
                if (mode == null && armEvents.Count == 0) return;
                var times = new List<double>();
                if (mode != null) for (int i = 0; i < mode.Count; i++) times.Add(mode.TimeAt(i));
                foreach (var (t, _) in armEvents) times.Add(t);
                // Sorted because the two merged sources interleave, and LastAtOrBefore requires an
                // ascending axis.
                times.Sort();
                var map = _map;
                byte vehicleType = _map.MavVehicleType;
                into.Add(new Channel
                {
                    Name = "HEARTBEAT", Times = times.ToArray(),
                    Build = (i, t) => Frame(MAVLink.MAVLINK_MSG_ID.HEARTBEAT, new mavlink_heartbeat_t
                    {
                        custom_mode = (uint)Math.Max(0.0, mode?.At(t, 0) ?? 0.0),
                        type = vehicleType,
                        autopilot = (byte)MAV_AUTOPILOT.MAV_AUTOPILOT_ARDUPILOTMEGA,
                        base_mode = (byte)((byte)MAV_MODE_FLAG.MAV_MODE_FLAG_CUSTOM_MODE_ENABLED |
                                           (map.ArmedAt(t) == true ? (byte)MAV_MODE_FLAG.MAV_MODE_FLAG_SAFETY_ARMED : (byte)0)),
                        system_status = (byte)MAV_STATE.MAV_STATE_ACTIVE,
                        mavlink_version = 3,
                    }),
                });
            }

            private void AddStatusTexts(List<Channel> into)
            {
                // Each entry becomes one row at its own time. The channel is flagged IsHistory so
                // texts dated between ticks are still sent.
                var arr = _map.Messages;
                if (arr.Count == 0) return;
                into.Add(new Channel
                {
                    Name = "STATUSTEXT", IsHistory = true, Times = arr.Select(e => e.Time).ToArray(),
                    Build = (i, _) =>
                    {
                        // Zero-padded 50-byte field. Longer text is cut at 50 bytes, and
                        // characters outside ASCII become '?' under the ASCII encoding.
                        var text = new byte[50];
                        var encoded = System.Text.Encoding.ASCII.GetBytes(arr[i].Text);
                        Array.Copy(encoded, text, Math.Min(encoded.Length, text.Length));
                        return Frame(MAVLink.MAVLINK_MSG_ID.STATUSTEXT, new mavlink_statustext_t
                        {
                            severity = (byte)(arr[i].IsError ? MAV_SEVERITY.MAV_SEVERITY_ERROR : MAV_SEVERITY.MAV_SEVERITY_INFO),
                            text = text,
                        });
                    },
                });
            }

            private void AddVibration(List<Channel> into)
            {
                var x = _map.VibeX;
                var y = _map.VibeY;
                var z = _map.VibeZ;
                // All three axes are required. Missing clip counts read as 0, and negative samples
                // are raised to 0 before the uint cast.
                if (x == null || y == null || z == null) return;
                var c0 = _map.Clip0;
                var c1 = _map.Clip1;
                var c2 = _map.Clip2;
                into.Add(new Channel
                {
                    Name = "VIBRATION", Times = x.TimeAxis(),
                    Build = (i, t) => Frame(MAVLink.MAVLINK_MSG_ID.VIBRATION, new mavlink_vibration_t
                    {
                        time_usec = (ulong)Math.Max(0.0, x.TimeAt(i) * 1e6),
                        vibration_x = (float)x.ValueAt(i),
                        vibration_y = (float)y.At(t, 0),
                        vibration_z = (float)z.At(t, 0),
                        clipping_0 = (uint)Math.Max(0.0, c0?.At(t, 0) ?? 0.0),
                        clipping_1 = (uint)Math.Max(0.0, c1?.At(t, 0) ?? 0.0),
                        clipping_2 = (uint)Math.Max(0.0, c2?.At(t, 0) ?? 0.0),
                    }),
                });
            }

            private void AddEkf(List<Channel> into)
            {
                var sv = _map.EkfVelVar;
                var sp = _map.EkfPosVar;
                var sh = _map.EkfAltVar;
                var sm = _map.EkfMagVar;
                // The axis comes from the first variance series present, and the check above
                // guarantees at least one exists. Missing variances are reported as 0.
                if (sv == null && sp == null && sh == null && sm == null) return;
                var tSeries = sv ?? sp ?? sh ?? sm!;
                into.Add(new Channel
                {
                    Name = "EKF_STATUS_REPORT", Times = tSeries.TimeAxis(),
                    Build = (i, t) => Frame(MAVLink.MAVLINK_MSG_ID.EKF_STATUS_REPORT, new mavlink_ekf_status_report_t
                    {
                        velocity_variance = (float)(sv?.At(t, 0) ?? 0),
                        pos_horiz_variance = (float)(sp?.At(t, 0) ?? 0),
                        pos_vert_variance = (float)(sh?.At(t, 0) ?? 0),
                        compass_variance = (float)(sm?.At(t, 0) ?? 0),
                        terrain_alt_variance = 0,
                    }),
                });
            }

            /// <summary>RC_CHANNELS and SERVO_OUTPUT_RAW, 16 channels each.</summary>
            private void AddRcAndServo(List<Channel> into)
            {
                var rcIn = _map.RcIn;
                // Only input channel 0 decides whether the message exists and supplies its axis.
                // Other missing channels read as 0 through SampleChannels.
                if (rcIn[0] != null)
                    into.Add(new Channel
                    {
                        Name = "RC_CHANNELS", Times = rcIn[0]!.TimeAxis(),
                        Build = (i, t) =>
                        {
                            var s = SampleChannels(rcIn, t);
                            return Frame(MAVLink.MAVLINK_MSG_ID.RC_CHANNELS, new mavlink_rc_channels_t
                            {
                                chancount = 16,
                                chan1_raw = s[0], chan2_raw = s[1], chan3_raw = s[2], chan4_raw = s[3],
                                chan5_raw = s[4], chan6_raw = s[5], chan7_raw = s[6], chan8_raw = s[7],
                                chan9_raw = s[8], chan10_raw = s[9], chan11_raw = s[10], chan12_raw = s[11],
                                chan13_raw = s[12], chan14_raw = s[13], chan15_raw = s[14], chan16_raw = s[15],
                                rssi = 255,
                            });
                        },
                    });
                var rcOut = _map.RcOut;
                // As for RC input, output channel 0 gates the message and supplies both its axis
                // and time_usec.
                if (rcOut[0] != null)
                    into.Add(new Channel
                    {
                        Name = "SERVO_OUTPUT_RAW", Times = rcOut[0]!.TimeAxis(),
                        Build = (i, t) =>
                        {
                            var s = SampleChannels(rcOut, t);
                            return Frame(MAVLink.MAVLINK_MSG_ID.SERVO_OUTPUT_RAW, new mavlink_servo_output_raw_t
                            {
                                time_usec = (uint)Math.Max(0.0, rcOut[0]!.TimeAt(i) * 1e6),
                                servo1_raw = s[0], servo2_raw = s[1], servo3_raw = s[2], servo4_raw = s[3],
                                servo5_raw = s[4], servo6_raw = s[5], servo7_raw = s[6], servo8_raw = s[7],
                                servo9_raw = s[8], servo10_raw = s[9], servo11_raw = s[10], servo12_raw = s[11],
                                servo13_raw = s[12], servo14_raw = s[13], servo15_raw = s[14], servo16_raw = s[15],
                            });
                        },
                    });
            }

            /// <summary>
            /// Returns one value per array entry, clamped to 0..65535, with missing channels as 0.
            /// Example: 1500.4 becomes 1500. The two callers read entries 0 through 15.
            /// </summary>
            private static ushort[] SampleChannels(LogSeries?[] channels, double t)
            {
                var output = new ushort[channels.Length];
                for (int ch = 0; ch < channels.Length; ch++)
                    output[ch] = (ushort)Math.Clamp(channels[ch]?.At(t, 0) ?? 0.0, 0, 65535);
                return output;
            }
        }
    }
}
