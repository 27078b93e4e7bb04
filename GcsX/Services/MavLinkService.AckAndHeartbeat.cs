using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Text.Json;
using System.IO.Compression;
using System.Collections.Concurrent;
using MAVLink;
using GcsX.Models;
using System.Reflection;

namespace GcsX.Services
{
    public partial class MavLinkService
    {
        // Wire-ack ledger. Each COMMAND_ACK names the command and its result.
        // Matching is purely by command id, which is the one thing MAVLink
        // can be trusted to report: retries and ack loss cannot misroute an
        // answer. That is what keeps two-step commands sound — without it
        // the second command's waiter consumes the first command's slow ack
        // and the operator sees "Command returned 5" for a success.
        //
        // Attribution: several sends of one command make it unknowable which
        // send an ack answers, so those acks are attributed to nothing. A
        // command sent once is unambiguous. The attributed round trips feed
        // the adaptive timeout, from which the send budget derives.
        /// <summary>
        /// Hard ceiling on how long any one attempt waits for its ack.
        /// The ack path is UDP from the autopilot and can genuinely be slow —
        /// a heavily loaded autopilot defers ACK generation and a multi-hop
        /// telemetry link adds to it — so the wait is generous, and the
        /// adaptive timeout is what shortens it on a healthy link. Raising
        /// this is what keeps an operator from resending by hand while the
        /// original command is still in flight (which would let a retry
        /// steal the first ack from the waiter that is still owed it).
        /// </summary>
        private static readonly TimeSpan DefaultAckBudget = TimeSpan.FromMilliseconds(4500);

        /// <summary>
        /// Matches acks to sends by command id. All state sits behind _gate so the receive path and
        /// senders can share one ledger.
        /// </summary>
        public sealed class CommandAckLedger
        {
            /// <summary>
            /// Ceiling on a send's lifetime. Most commands ack in well under half
            /// a second on a healthy link, and the adaptive timeout tracks that —
            /// so this only ever matters for a command on a link with no idea what
            /// its latency actually is, where a long budget is the safety rather
            /// than the cost. 30s simply outlasts ANY budget a caller may ask for,
            /// which keeps this a backstop for runaway callers instead of a number
            /// anyone would argue with.
            /// </summary>
            public static readonly TimeSpan MaxLifetime = TimeSpan.FromSeconds(30);

            private readonly object _gate = new();
            /// <summary>Sent commands per command id, oldest first.</summary>
            private readonly Dictionary<ushort, List<Send>> _outstanding =
                new Dictionary<ushort, List<Send>>();
            /// <summary>How many sends each operation currently has in flight.</summary>
            private readonly Dictionary<long, int> _sendsPerOperation = new Dictionary<long, int>();
            /// <summary>
            /// NaN means "no sample yet". Both estimate properties report null until the first
            /// attributed round trip arrives.
            /// </summary>
            private double _srttMs = double.NaN;
            private double _rttVarMs;
            /// <summary>
            /// Only ever advanced through Interlocked.Increment, so operation ids are unique and
            /// start at 1.
            /// </summary>
            private long _lastOperation;

            /// <param name="Operation">Identifies the sequence of sends one caller considers one logical command.</param>
            /// <param name="RoundTrip">Set only when the ack is known to answer the FIRST send of a
            /// dedicated command, and is therefore a legitimate round-trip sample.
            /// Null on every retransmission: which send an ack answers is unknowable
            /// there, said so by both MAVLink and PX4.</param>
            public readonly record struct Attribution(long Operation, TimeSpan? RoundTrip);

            /// <summary>
            /// Begins a logical command. Every retry of one conversation shares the
            /// returned identity, so the retries are recognised as one command being
            /// repeated rather than several distinct ones.
            /// </summary>
            public long BeginOperation() => System.Threading.Interlocked.Increment(ref _lastOperation);

            /// <summary>
            /// How long a send's ack is waited for.
            /// The budget buys the real round trip headroom: a command whose ack
            /// arrives late is waited out, not resent (which would double-execute).
            /// The floor is set from the link actually observed, and the ceiling
            /// from the budget the caller asked for.
            /// </summary>
            public static TimeSpan LifetimeFor(TimeSpan budget, TimeSpan? rttUpperBound)
            {
                // The floor is twice the upper bound. With a 4.5 s budget and a 3 s bound the
                // lifetime is 6 s; with a 20 s bound it would be 40 s, which is clamped to 30 s.
                var lifetime = budget;
                if (rttUpperBound is { } upper && upper + upper > lifetime)
                    lifetime = upper + upper;

                // The clamp applies to the caller's budget too, so no send ever outlives
                // MaxLifetime.
                return lifetime > MaxLifetime ? MaxLifetime : lifetime;
            }

            /// <summary>Records a command as issued, whether or not its attempt live long enough to retry.</summary>
            public void RecordSend(long operation, ushort command, DateTime nowUtc, TimeSpan lifetime)
            {
                lock (_gate)
                {
                    if (!_outstanding.TryGetValue(command, out var queue))
                        _outstanding[command] = queue = new List<Send>();

                    // Pruning before the add keeps a long-idle command's list from keeping expired
                    // sends that would otherwise be attributed first.
                    PruneExpired(queue, nowUtc);
                    queue.Add(new Send(operation, nowUtc, nowUtc + lifetime));
                    // The per-operation count is what later decides whether an ack may be timed.
                    // Two or more sends make the round trip ambiguous.
                    _sendsPerOperation[operation] = _sendsPerOperation.GetValueOrDefault(operation) + 1;
                }
            }

            /// <summary>
            /// Forgets the most recent send of a command that was never actually
            /// transmitted. A dropped attempt leaves an entry that can no longer be
            /// acknowledged, and every one left behind is charged against the next
            /// genuine ack — the source of attributions that were correct in
            /// identity and wrong in timing.
            /// </summary>
            public void ForgetLastSend(long operation, ushort command)
            {
                lock (_gate)
                {
                    if (!_outstanding.TryGetValue(command, out var queue)) return;

                    // Removes the newest send of this operation only. Older sends of it, and sends
                    // of other operations, stay queued.
                    var last = queue.FindLastIndex(s => s.Operation == operation);
                    if (last < 0) return;

                    queue.RemoveAt(last);
                    if (_sendsPerOperation.TryGetValue(operation, out var count))
                    {
                        // Keeps the count in step with the queue. A count of 1 drops the entry, so
                        // a lone surviving send can still be timed.
                        if (count <= 1) _sendsPerOperation.Remove(operation);
                        else _sendsPerOperation[operation] = count - 1;
                    }
                    // Empty lists are removed so that an absent key and "nothing outstanding" mean
                    // the same thing.
                    if (queue.Count == 0) _outstanding.Remove(command);
                }
            }

            /// <summary>
            /// Works out which send an ack answers.
            /// Sends are attended oldest first, which is right only when an ack
            /// predates every retry — true on a lossy link, wrong when the first
            /// ack was delayed past its send's expiry.
            /// </summary>
            public Attribution? Attribute(ushort command, DateTime nowUtc)
            {
                lock (_gate)
                {
                    // An ack for a command with no live send is not attributed. The caller gets
                    // null rather than a guessed operation.
                    if (!_outstanding.TryGetValue(command, out var queue)) return null;

                    // Expired sends are dropped before choosing, so a late ack is never charged to
                    // a send whose waiter has already given up.
                    PruneExpired(queue, nowUtc);
                    if (queue.Count == 0)
                    {
                        _outstanding.Remove(command);
                        return null;
                    }

                    // Oldest first. The ack is charged to the earliest live send of this command,
                    // whatever operation issued it.
                    var send = queue[0];
                    queue.RemoveAt(0);
                    if (queue.Count == 0) _outstanding.Remove(command);

                    TimeSpan? roundTrip = null;
                    // Only a single-send operation yields a sample. A retried one returns a null
                    // RoundTrip and leaves the estimate untouched.
                    if (_sendsPerOperation.TryGetValue(send.Operation, out var attempts) && attempts == 1)
                    {
                        roundTrip = nowUtc - send.SentUtc;
                        AddSample(roundTrip.Value.TotalMilliseconds);
                    }

                    // The count is kept while any other send of the operation is still queued, so
                    // its later acks stay unsampled.
                    if (!HasOutstanding(send.Operation)) _sendsPerOperation.Remove(send.Operation);

                    return new Attribution(send.Operation, roundTrip);
                }
            }

            /// <summary>
            /// The response-time estimate, in the same shape as a TCP round trip:
            /// a smoothed mean. Read this together with RoundTripUpperBound.
            /// </summary>
            public TimeSpan? SmoothedRoundTrip
            {
                get
                {
                    lock (_gate) return double.IsNaN(_srttMs) ? null : TimeSpan.FromMilliseconds(_srttMs);
                }
            }

            /// <summary>
            /// A HIGH percentile of the observed distribution (SRTT + 4×RTTVAR),
            /// not a low one, so ordinary jitter does not time out real acks and
            /// resend work the autopilot already did.
            /// </summary>
            public TimeSpan? RoundTripUpperBound
            {
                get
                {
                    lock (_gate)
                    {
                        if (double.IsNaN(_srttMs)) return null;
                        // Example: after one 200 ms sample, SRTT is 200 and RTTVAR is 100, so the
                        // bound is 600 ms.
                        return TimeSpan.FromMilliseconds(_srttMs + 4 * _rttVarMs);
                    }
                }
            }

            /// <summary>
            /// Drops every ack in flight. Called at a link-state boundary: an
            /// ack can only answer a send of the link the send went out on, so
            /// having those belong to the old link taken by a send of the new
            /// one would mis-attribute the ack. The RTT estimate is discarded
            /// with them — it describes a link that no longer exists.
            /// </summary>
            public void Reset()
            {
                lock (_gate)
                {
                    // Waiters keyed by operation are not touched here. Only the matching state and
                    // the estimate are discarded.
                    _outstanding.Clear();
                    _sendsPerOperation.Clear();
                    _srttMs = double.NaN;
                    _rttVarMs = 0;
                }
            }

            /// <summary>Jacobson/Karels: α = 1/8, β = 1/4, variance taken against the mean before it moves.</summary>
            private void AddSample(double ms)
            {
                // A negative sample, which can come from the wall clock stepping back, is dropped
                // rather than pulling the mean down.
                if (ms < 0) return;
                if (double.IsNaN(_srttMs))
                {
                    _srttMs = ms;
                    // The first sample seeds the variance at half its value, as in the TCP
                    // estimator.
                    _rttVarMs = ms / 2;
                    return;
                }
                // The variance must be updated before the mean, because it measures the deviation
                // from the mean as it stood before this sample.
                _rttVarMs = 0.75 * _rttVarMs + 0.25 * Math.Abs(_srttMs - ms);
                // Example: from SRTT 200 and RTTVAR 100, a 400 ms sample gives RTTVAR 125 and SRTT
                // 225, so the bound becomes 725 ms.
                _srttMs = 0.875 * _srttMs + 0.125 * ms;
            }

            private void PruneExpired(List<Send> list, DateTime nowUtc)
            {
                // Iterates backwards so RemoveAt does not shift entries that have not been visited
                // yet.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    // A send expiring exactly now counts as expired.
                    if (list[i].ExpiresUtc <= nowUtc)
                    {
                        long operation = list[i].Operation;
                        list.RemoveAt(i);
                        if (!HasOutstanding(operation)) _sendsPerOperation.Remove(operation);
                    }
                }
            }

            /// <summary>
            /// A linear scan over every queue. It must be called under _gate, as all its callers
            /// are.
            /// </summary>
            private bool HasOutstanding(long operation)
            {
                foreach (var queue in _outstanding.Values)
                    foreach (var send in queue)
                        if (send.Operation == operation) return true;
                return false;
            }

            private readonly record struct Send(long Operation, DateTime SentUtc, DateTime ExpiresUtc);
        }

        private readonly CommandAckLedger _ackLedger = new CommandAckLedger();
        private readonly ConcurrentDictionary<long, TaskCompletionSource<MAV_RESULT>> _commandAckWaiters =
            new ConcurrentDictionary<long, TaskCompletionSource<MAV_RESULT>>();
        private readonly object _writeLock = new object();

        /// <summary>
        /// Works out how much of a full upload a %COMPLETE figure represents,
        /// so a pass that aborts partway does not report success.
        ///
        /// The autopilot names a distinct seq for each waypoint it asks for, so
        /// the number of DISTINCT seqs answered is an exact progress measure. It
        /// must be distinct: a retry names a seq the autopilot already asked
        /// for, and counting those would let one repeated working transfer stand
        /// in for a mission that was never sent.
        /// </summary>
        public sealed class MissionUploadTracker
        {
            private readonly bool[] _requested;

            /// <summary>
            /// A negative count becomes an empty tracker. With zero entries AllRequested is true
            /// before any request arrives.
            /// </summary>
            public MissionUploadTracker(int count) => _requested = new bool[Math.Max(0, count)];

            public int Count => _requested.Length;
            public int DistinctRequested { get; private set; }
            /// <summary>
            /// True only when every seq from 0 to Count-1 has been asked for at least once.
            /// </summary>
            public bool AllRequested => DistinctRequested == _requested.Length;

            public bool MarkRequested(int seq)
            {
                // An out-of-range seq returns false and changes nothing, so it can never inflate
                // the count.
                if (seq < 0 || seq >= _requested.Length) return false;
                // A repeated seq returns true but is counted only the first time.
                if (!_requested[seq])
                {
                    _requested[seq] = true;
                    DistinctRequested++;
                }
                return true;
            }

            /// <summary>
            /// 0 the first time a seq in range is asked for (and marks it), 1 for a repeat or an
            /// out-of-range seq.
            /// </summary>
            public byte TryDeduplicate(int seq)
            {
                int before = DistinctRequested;
                return (byte)(MarkRequested(seq) && DistinctRequested > before ? 0 : 1);
            }
        }
        /// <summary>
        /// Each hold raised _silenceHolds once and lowers it exactly once when disposed.
        /// </summary>
        private sealed class SilenceHold : IDisposable
        {
            private readonly MavLinkService _service;
            private readonly string _reason;
            private int _released;

            public SilenceHold(MavLinkService service, string reason)
            {
                _service = service;
                _reason  = reason;
            }

            public void Dispose()
            {
                // The exchange makes Dispose idempotent and thread-safe. A second Dispose cannot
                // decrement twice and unbalance the count.
                if (Interlocked.Exchange(ref _released, 1) != 0) return;
                Interlocked.Decrement(ref _service._silenceHolds);
                _service.LogDebug("[ExpectSilence] Silence watchdog released: " + _reason);
            }
        }

        // ---------------------------------------------------------------
        // CompassMOT in-flight sample — one accepted MAG_CAL_REPORT, reduced to
        // the numbers the interference verdict is computed from.
        // ---------------------------------------------------------------
        public readonly record struct CompassMotSample(
            double ThrottlePercent,
            double CurrentA,
            double InterferencePercent,
            double CompX,
            double CompY,
            double CompZ);

        // ---------------------------------------------------------------
        // TlogRecorder — owns the flight-log writer.
        // ---------------------------------------------------------------
        public TlogRecorder Tlog { get; } = new TlogRecorder();

        private readonly object _ftpLock = new object();

        // Whether the connected vehicle answered the FILE_TRANSFER_PROTOCOL
        // advertisement, i.e. whether bulk transfers (parameter files, logs,
        // calibration packs) can run faster than the per-command path.
        //
        // Optimistic until proven otherwise, so a wrong guess costs one failed
        // attempt rather than the feature.
        private volatile bool _ftpSupported = true;

        // One "falling back to param list" line per view, not per transfer.
        private readonly FtpFallbackAnnouncer _ftpFallbackAnnouncer = new FtpFallbackAnnouncer();

        // Ranges still owed on the burst transfer in progress, and where its
        // end of file was learned. Field state, not locals on the method: both
        // are read back on the exception path, because a transfer that ends in
        // a timed-out read says NOTHING about whether it completed — the ending
        // EOF frame is exactly the frame that was most likely lost.
        private readonly FtpByteRanges _ftpBurstRanges = new FtpByteRanges();
        /// <summary>
        /// uint.MaxValue stands for "not known yet", since no real offset can reach it.
        /// </summary>
        private uint _ftpBurstEofRetryOffset = uint.MaxValue;
        private uint _ftpBurstKnownEnd = uint.MaxValue;

        // reason_e of the newest Nak in the burst, or -1 when none arrived.
        private int _ftpBurstLastNak = -1;

        // Negotiated request size for the burst transfer in progress.
        // 239 is the protocol maximum.
        private int _ftpBurstBlockSize = 239;

        // System / component address of the flight controller on this link.
        // Once the FC's address has been established, everything the GCS
        // transmits for the remainder of the link is addressed to it.
        private byte _targetSystemId = 1;
        private byte _targetComponentId = 1;
        private readonly object _seqLock = new object();

        private TelemetryData _telemetry = new TelemetryData();
        private List<string> _cachedPorts = new List<string>();
        private DateTime _lastPortQueryTime = DateTime.MinValue;

        private DateTime _lastOtherVehicleHeartbeatTime = DateTime.MinValue;
        
        private readonly byte[] _ftpPayloadShared = new byte[251];
        private readonly byte[] _ftpRawDataShared = new byte[254];
        private readonly object _ftpBufferLock = new object();
        private DateTime _lastSubscriberThrowLogged = DateTime.MinValue;

        // Singleton lock for telemetry updates.
        private readonly object _telemetryLock = new object();

        public MavLinkService()
        {
        }

        // Optional per-operator override for the relayed-replication credential (see
        // RemoteCommandServer.HandleRelayAsync). Set once at startup from App config if
        // present; left empty, the relay is disabled and the server behaves exactly as
        // it always has.
        public static string RelayGcsToken { get; set; } = string.Empty;
        public static string RelayBaseUrl { get; set; } = "https://gcs-relay.example/relay/";

        // Log-channel sinks.
        private static readonly LogSink _connectionSink = new LogSink("connection");
        private static readonly LogSink _verboseSink = new LogSink("udp");
        private static bool _verboseLogging = ReadVerboseLoggingDefault();

        /// <summary>
        /// Fired after a vehicle reboot (MAVLink boot-time regression) is
        /// detected.  ConnectionManager subscribes to this to trigger a
        /// reconnect so the FC's new session count (and component IDs) are
        /// used rather than the old session's.
        /// </summary>
        public event Action? VehicleRebootDetected;

        /// <summary>
        /// Checks whether the vehicle has rebooted by comparing the boot-time
        /// field from an inbound SYSTEM_TIME or HEARTBEAT message against the
        /// value we recorded from the previous one.
        ///
        /// A boot-time regression (new &lt; old - 3000 ms) means the FC
        /// restarted.  When detected, we:
        ///   1. Clear _streamsRequested so data streams are requested again.
        ///   2. Raise VehicleRebootDetected so ConnectionManager can trigger a
        ///      clean reconnect (rebinding the UDP socket, clearing stale
        ///      ParseBytes seq state, etc.).
        /// </summary>
        private void CheckForVehicleReboot(uint timeBootMs)
        {
            // The subtraction is done in long, so a newer, larger boot time gives a negative
            // result rather than wrapping. Example: 60000 ms then 1000 ms is a 59000 ms drop,
            // which counts as a reboot.
            if (_hasBootMs && (long)_lastBootMs - timeBootMs > BootTimeRegressionToleranceMs)
            {
                LogDebug($"[CheckForVehicleReboot] Boot time regressed {_lastBootMs} → {timeBootMs} ms — vehicle rebooted.");
                // The new, lower value becomes the baseline, so the following messages of the new
                // session do not re-trigger detection.
                _lastBootMs = timeBootMs;

                // Let the autopilot-version handler request data streams once more
                // for the new session. A boot is a new stream authority — the FC's
                // telemetry scheduler restarts at its defaults and the old streams
                // are gone — so a link that never re-asks runs for the session on
                // UNREQUESTED rates, and that "works" right up until a stream past
                // the defaults stops arriving.
                _streamsRequested = false;

                // Notify any subscriber (ConnectionManager) so it can rebind the
                // UDP socket and clear the FC session's ParseBytes seq state.
                try { VehicleRebootDetected?.Invoke(); }
                catch (Exception ex) { LogDebug($"[CheckForVehicleReboot] Subscriber threw: {ex}"); }
            }
            else
            {
                // Track the highest boot time seen so that a genuine
                // regression is always computed relative to the latest value.
                if (!_hasBootMs || timeBootMs > _lastBootMs)
                {
                    // A drop of 3000 ms or less is ignored and does not lower the baseline. Small
                    // reordering of late messages therefore never reads as a reboot.
                    _lastBootMs = timeBootMs;
                    _hasBootMs  = true;
                }
            }
        }

        /// <summary>Resets boot-time tracking (called at the start of each fresh connection).</summary>
        private void ResetRebootDetection()
        {
            // Without this, the first message of a new connection would be compared against the
            // previous vehicle's boot time.
            _hasBootMs  = false;
            _lastBootMs = 0;
        }

        /// <summary>
        /// Types not listed here, and unknown mode numbers, come back as a prefixed raw number
        /// instead of a name.
        /// </summary>
        private string GetFlightModeString(uint customMode, byte type)
        {
            // Enum.TryParse("0") still SUCCEEDS, so a mode we have never seen came back
            // as the valid enum value "Stabilize" and the HUD showed Stabilize.
            // IsDefined accepts the real members only and falls through to the raw
            // number otherwise.
            if (type == (byte)MAV_TYPE.QUADROTOR
                || type == (byte)MAV_TYPE.HEXAROTOR
                || type == (byte)MAV_TYPE.OCTOROTOR
                || type == (byte)MAV_TYPE.TRICOPTER
                || type == (byte)MAV_TYPE.HELICOPTER
                || type == (byte)MAV_TYPE.COAXIAL)
            {
                return Enum.IsDefined(typeof(COPTER_MODE), (int)customMode)
                    ? ((COPTER_MODE)customMode).ToString() : $"COPTER_{customMode}";
            }
            else if (type == (byte)MAV_TYPE.FIXED_WING)
            {
                return Enum.IsDefined(typeof(PLANE_MODE), (int)customMode)
                    ? ((PLANE_MODE)customMode).ToString() : $"PLANE_{customMode}";
            }
            else if (type == (byte)MAV_TYPE.GROUND_ROVER)
            {
                return Enum.IsDefined(typeof(ROVER_MODE), (int)customMode)
                    ? ((ROVER_MODE)customMode).ToString() : $"ROVER_{customMode}";
            }
            else if (type == (byte)MAV_TYPE.SUBMARINE)
            {
                return Enum.IsDefined(typeof(SUB_MODE), (int)customMode)
                    ? ((SUB_MODE)customMode).ToString() : $"SUB_{customMode}";
            }
            // Fallback for every other vehicle type, which has no mode table here.
            return $"MODE_{customMode}";
        }

        public event Action? NoVehicleDetected;

        private async Task SendHeartbeatLoopAsync(CancellationToken token)
        {
            // The never-answered window is measured from when the loop starts, not from when the
            // socket opened.
            DateTime connectedAt = DateTime.UtcNow;
            int heldQuietSeconds = 0;
            var heartbeat = new mavlink_heartbeat_t
            {
                type = (byte)MAV_TYPE.GCS,
                autopilot = (byte)MAV_AUTOPILOT.INVALID,
                base_mode = 0,
                custom_mode = 0,
                system_status = (byte)MAV_STATE.ACTIVE,
                mavlink_version = 3
            };

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // While disconnected the loop idles at 1 s without sending anything or running
                    // the silence checks.
                    if (_stream != null && IsConnected)
                    {
                        var parse = new MavlinkParse(false);
                        // Heartbeats identify the sender rather than address it,
                        // so they carry the GCS's own system and component id.
                        byte[] packet = parse.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.HEARTBEAT, heartbeat, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());

                        // Any failed write ends the loop. Disconnect runs on another task, so this
                        // loop does not wait on its own teardown.
                        if (!TryWritePacket(packet, nameof(SendHeartbeatLoopAsync)))
                        {
                            // Socket died — drop the link.
                            _ = Task.Run(() => Disconnect());
                            break;
                        }

                        // Communication timeout check
                        double timeSinceLastHeartbeat = (DateTime.UtcNow - _lastHeartbeatTime).TotalSeconds;

                        // The no-vehicle window only begins once a vehicle has been
                        // heard — an instance that has never heard one keeps waiting
                        // for as long as the operator keeps the link up.
                        bool silenceExpected = IsSilenceExpected;

                        // Each verdict that drops the link returns immediately, so Disconnect is
                        // requested at most once per loop.
                        switch (LinkSilencePolicy.Evaluate(
                            _hasDetectedFC,
                            timeSinceLastHeartbeat,
                            (DateTime.UtcNow - connectedAt).TotalSeconds,
                            silenceExpected,
                            (DateTime.UtcNow - _lastOtherVehicleHeartbeatTime).TotalSeconds))
                        {
                            case LinkSilenceVerdict.DropStale:
                                LogDebug("[SendHeartbeatLoopAsync] Vehicle heartbeat timeout (5s)");
                                _ = Task.Run(() => Disconnect());
                                return;
                            case LinkSilenceVerdict.DropNeverAnswered:
                                LogDebug("[SendHeartbeatLoopAsync] No vehicle heartbeat within 15s of connecting");
                                NoVehicleDetected?.Invoke();
                                _ = Task.Run(() => Disconnect());
                                return;
                        }

                        if (silenceExpected && timeSinceLastHeartbeat > 5)
                        {
                            // Expected silence — the firmware is carrying out an
                            // operation which stops the autopilot servicing MAVLink
                            // for a while (RC/compass calibration, an accelerometer
                            // pose, an ESC rotation test, etc.). Hold the link open
                            // until the operation completes.
                            if (heldQuietSeconds % 30 == 0)
                            {
                                LogDebug(
                                    $"[SendHeartbeatLoopAsync] Quiet for {timeSinceLastHeartbeat:F0}s but silence is " +
                                    "expected (firmware operation in progress) — holding the link open.");
                            }
                            heldQuietSeconds++;
                        }
                        else
                        {
                            // Resetting the counter makes the next held silence log on its first
                            // tick again.
                            heldQuietSeconds = 0;
                        }
                    }
                }
                catch { break; }
                // Cancellation during the delay throws out of the loop, since the delay sits
                // outside the try.
                await Task.Delay(1000, token);
            }
        }

        // Snapshot-on-read for non-invasive UI data consumers.
        private TelemetryData Snapshot()
        {
            // The lock guards against reading the field while it is being swapped. It does not
            // guard the object's contents.
            lock (_telemetryLock) { return _telemetry; }
        }

        private void RequestDataStreams()
        {
            // Send one REQUEST_DATA_STREAM packet per stream.
            if (!IsConnected || _stream == null) return;

            var streams = new[] {
                MAV_DATA_STREAM.EXTRA1,
                MAV_DATA_STREAM.EXTRA2,
                MAV_DATA_STREAM.EXTENDED_STATUS,
                MAV_DATA_STREAM.POSITION,
                MAV_DATA_STREAM.RC_CHANNELS,
                MAV_DATA_STREAM.EXTRA3 };

            var parse = new MavlinkParse(false);
            // The address decides which autopilot component honours the
            // request, so it must be the target and not a guess. Stream
            // requests flow for the whole session, and if they have been
            // landing on a component the vehicle does not have, telemetry
            // fails quietly: the ONLY symptom is dead rates with healthy
            // connectivity.
            foreach (var stream in streams)
            {
                var sReq = new mavlink_request_data_stream_t
                {
                    target_system     = _targetSystemId,
                    target_component  = _targetComponentId,
                    req_stream_id     = (byte)stream,
                    req_message_rate  = 4,
                    start_stop        = 1
                };
                // These packets carry the GCS's own ids, 255 and 190, as sender, the same as the
                // heartbeat.
                byte[] packet = parse.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.REQUEST_DATA_STREAM, sReq, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());
                // A failed write is not retried here. Each stream is requested once per call.
                TryWritePacket(packet, nameof(RequestDataStreams));
            }

            // SERVO_OUTPUT_RAW is requested on its own at 5 Hz (200 000 µs interval).
            SendCommandLong((ushort)MAV_CMD.SET_MESSAGE_INTERVAL, (float)MAVLINK_MSG_ID.SERVO_OUTPUT_RAW, 200000f, 0, 0, 0, 0, 0);
        }

        private void RequestAutopilotVersion()
        {
            if (!IsConnected || _stream == null) return;
            try
            {
                // MAV_CMD_REQUEST_AUTOPILOT_CAPABILITIES with param1 = 1.
                SendCommandLong((ushort)MAV_CMD.REQUEST_AUTOPILOT_CAPABILITIES, 1f, 0, 0, 0, 0, 0, 0);
            }
            catch (Exception ex)
            {
                LogFtpDebug($"[RequestAutopilotVersion] Failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null for a missing, empty or all-zero hash, so callers can treat "no hash"
        /// uniformly.
        /// </summary>
        private static string? FormatGitHash(byte[]? raw)
        {
            if (raw == null || raw.Length == 0) return null;

            bool allPrintableAscii = true;
            bool hasNonZero = false;
            foreach (var b in raw)
            {
                if (b != 0) hasNonZero = true;
                // Zero bytes are allowed as padding. Any other byte outside 32..126 forces the hex
                // form.
                if (b != 0 && (b < 32 || b > 126))
                {
                    allPrintableAscii = false;
                    break;
                }
            }

            if (!hasNonZero) return null;

            if (allPrintableAscii)
            {
                // Zero padding and spaces are trimmed and the text is lower-cased.
                var ascii = Encoding.ASCII.GetString(raw).Trim('\0', ' ').ToLowerInvariant();
                // If trimming leaves nothing, the bytes are shown in hex instead.
                if (!string.IsNullOrEmpty(ascii)) return ascii;
            }

            // The hex form is two lower-case digits per byte, so 8 bytes give 16 characters.
            var sb = new StringBuilder(raw.Length * 2);
            foreach (var b in raw)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

    }
}
