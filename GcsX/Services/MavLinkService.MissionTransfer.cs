using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GcsX.Models;
using MAVLink;

namespace GcsX.Services
{
    public partial class MavLinkService
    {
        /// <summary>
        /// Acquires a silence-expected hold. While at least one hold is
        /// active, the link watchdog should not treat missing vehicle packets
        /// as a dead link. The returned IDisposable releases the hold; use it
        /// inside a using block so an exception doesn't strand the counter.
        /// </summary>
        public IDisposable ExpectSilence(string reason)
        {
            // The counter goes up before the hold object exists. Every successful call must be
            // paired with exactly one dispose, or the watchdog stays suppressed.
            Interlocked.Increment(ref _silenceHolds);
            LogDebug($"[ExpectSilence] Silence watchdog held: {reason}");
            return new SilenceHold(this, reason);
        }

        /// <summary>
        /// True while at least one silence-expected hold is active.
        /// </summary>
        public bool IsSilenceExpected => Volatile.Read(ref _silenceHolds) > 0;

        /// <summary>
        /// Time since the most recent packet from the vehicle.
        /// Returns TimeSpan.MaxValue when no flight controller has been
        /// detected yet.
        /// </summary>
        public TimeSpan SinceLastVehiclePacket =>
            !_hasDetectedFC
                ? TimeSpan.MaxValue
                : DateTime.UtcNow - _lastHeartbeatTime;

        /// <summary>
        /// True when the most recent disconnect was caused by an explicit user
        /// action rather than an unexpected link drop.
        /// </summary>
        public bool LastDisconnectIntentional => _lastDisconnectIntentional;

        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                // The event fires only on a real change, so setting the same state twice raises
                // nothing.
                if (_isConnected != value)
                {
                    // Connecting clears the intentional-disconnect flag, so an earlier deliberate
                    // disconnect does not mark a later link drop as intentional.
                    if (value) _lastDisconnectIntentional = false;
                    _isConnected = value;
                    ConnectionStateChanged?.Invoke(value);
                }
            }
        }

        public event Action<MAVLinkMessage>? PacketReceived;
        public event Action<string, float, ushort, ushort>? ParameterReceived; // ParamId, Value, Index, Count
        /// <summary>
        /// Raised with the parameter name and requested value when a
        /// parameter write is not confirmed by the vehicle.
        /// </summary>
        public event Action<string, float>? ParameterSetFailed;

        public byte VehicleType => _vehicleType;

        /// <summary>MAVLink system id of the connected controller.</summary>
        public byte TargetSystemId => _targetSystemId;

        public event Action<float>? FtpDownloadProgressChanged;
        public event Action<bool>? ConnectionStateChanged;
        public event Action<byte, byte>? MavlinkSystemDetected;
        public event Action<TelemetryData>? TelemetryReceived;
        public event Action<string>? StatusTextReceived;
        public event Action<string, byte>? FtpParamFallbackAnnounced;
        /// <summary>
        /// Raised whenever a COMPASSMOT_STATUS frame is decoded. Throttle in
        /// percent, current in amps, interference in percent.
        /// </summary>
        public event Action<CompassMotSample>? CompassMotStatusReceived;

        /// <summary>
        /// The lock makes the read and the increment one atomic step, so packets sent from
        /// different threads never share a sequence number.
        /// </summary>
        private int GetNextSequenceNumber()
        {
            lock (_seqLock)
            {
                return _sendSeq++;
            }
        }

        // -------------------------------------------------------
        // FENCE / RALLY UPLOAD
        // -------------------------------------------------------
        public async Task<bool> UploadFencePolygonAsync(IReadOnlyList<(double Lat, double Lon)> vertices, CancellationToken ct = default)
        {
            // A polygon needs ≥3 vertexes. param1 of every vertex carries the
            // vertex count of the polygon.
            if (vertices.Count < 3) return false;
            // Fence polygons use mission type 1. Every vertex has altitude 0 in the GLOBAL frame.
            return await UploadTypedPointsAsync(1, (ushort)MAV_CMD.FENCE_POLYGON_VERTEX_INCLUSION,
                vertices, param1IsCount: true, alt: 0f, frame: (byte)MAV_FRAME.GLOBAL, ct).ConfigureAwait(false);
        }

        // Rally points go up as RALLY-missiontype NAV_RALLY_POINT items at the
        // given altitude, relative to home.
        public Task<bool> UploadRallyPointsAsync(IReadOnlyList<(double Lat, double Lon)> points, float altitude, CancellationToken ct = default)
        {
            // An empty list is rejected before any MISSION_COUNT goes out.
            if (points.Count < 1) return Task.FromResult(false);
            return UploadTypedPointsAsync(2, (ushort)MAV_CMD.NAV_RALLY_POINT,
                points, param1IsCount: false, alt: altitude,
                frame: (byte)MAV_FRAME.GLOBAL_RELATIVE_ALT, ct);
        }

        public Task<bool> UploadRallyPointsAsync(IReadOnlyList<RallyPointData> points, CancellationToken ct = default)
        {
            if (points.Count < 1) return Task.FromResult(false);
            return UploadTypedItemsAsync(
                missionType: 2, count: points.Count,
                makeItem: seq =>
                {
                    var rp = points[seq];
                    // The trailing arguments are the mission index 0, autocontinue 1 and mission
                    // type 2, which files the item under rally. Coordinates are rounded to integer
                    // units of 1e-7 degrees.
                    return new mavlink_mission_item_int_t(
                        0f, 0f, 0f, 0f,
                        (int)Math.Round(rp.Lat * 1e7),
                        (int)Math.Round(rp.Lon * 1e7),
                        rp.Alt,
                        (ushort)seq, rp.Command, _targetSystemId, _targetComponentId,
                        rp.Frame, 0, 1, 2);
                },
                ct);
        }

        private Task<bool> UploadTypedPointsAsync(byte missionType, ushort command,
            IReadOnlyList<(double Lat, double Lon)> pts, bool param1IsCount,
            float alt, byte frame, CancellationToken ct)
        {
            return UploadTypedItemsAsync(
                missionType: missionType, count: pts.Count,
                makeItem: seq => new mavlink_mission_item_int_t(
                    param1IsCount ? pts.Count : 0f,
                    0f,
                    0f, 0f,
                    (int)Math.Round(pts[seq].Lat * 1e7),
                    (int)Math.Round(pts[seq].Lon * 1e7),
                    alt,
                    (ushort)seq, command, _targetSystemId, _targetComponentId,
                    frame, 0, 1, missionType),
                ct);
        }

        // Shared MISSION_COUNT → MISSION_REQUEST/ACK state machine. items embed
        // their type (mavlink_mission_item_int_t field 15) and that same type on
        // MISSION_COUNT / MISSION_REQUEST / MISSION_ACK so the firmware files
        // them in the right storage (0 mission / 1 fence / 2 rally).
        private async Task<bool> UploadTypedItemsAsync(byte missionType, int count,
            Func<int, mavlink_mission_item_int_t> makeItem, CancellationToken ct)
        {
            return await RunUploadAsync(
                missionType, count,
                seq => SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_ITEM_INT, makeItem(seq)),
                missionType == 1 ? "UploadFence" : "UploadRally",
                null, ct).ConfigureAwait(false);
        }

        // Shared send/retry driver for the MISSION_COUNT → MISSION_REQUEST → item → MISSION_ACK
        // dialog. It subscribes to PacketReceived once for the whole dialog. Requests are deduplicated
        // per sequence, so a burst of repeated requests doesn't cause repeated sends. When no progress
        // is seen within MissionItemTimeoutMs, the last requested item (or MISSION_COUNT if nothing
        // was requested yet) is sent again; after 5 retries in a row or 60 s overall the dialog is
        // cancelled.
        private async Task<bool> RunUploadAsync(byte missionType, int count,
            Action<int> sendItem, string tag, IProgress<(int Idx, int Total)>? progress, CancellationToken ct)
        {
            // A count of zero is rejected, so this path never sends a MISSION_COUNT of 0. Clearing
            // a table needs a different route.
            if (!IsConnected || count <= 0) return false;

            // RunContinuationsAsynchronously keeps awaiting code from running inline on the packet
            // thread that completes the result.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var advanced = new SemaphoreSlim(0);
            var requested = new MissionUploadTracker(count);
            int lastRequested = -1;      // seq the vehicle last asked for
            int highestRequested = -1;

            void SendCount() => SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_COUNT, new MAVLink.mavlink_mission_count_t
            {
                count = (ushort)count,
                target_system = _targetSystemId,
                target_component = _targetComponentId,
                mission_type = missionType
            });

            void OnPacket(MAVLinkMessage packet)
            {
                if (packet.data == null) return;
                bool advance;
                switch (packet.msgid)
                {
                    case (uint)MAVLink.MAVLINK_MSG_ID.MISSION_REQUEST_INT:
                    case (uint)MAVLink.MAVLINK_MSG_ID.MISSION_REQUEST:
                    {
                        ushort req;
                        byte reqType;
                        if (packet.data is MAVLink.mavlink_mission_request_int_t i) { req = i.seq; reqType = i.mission_type; }
                        else if (packet.data is MAVLink.mavlink_mission_request_t r) { req = r.seq; reqType = r.mission_type; }
                        else return;
                        if (reqType != missionType) return;
                        // A re-ask for a sequence already served this dialog is ignored; a request for
                        // a sequence not served yet always sends.
                        byte wasRequested = requested.TryDeduplicate(req);
                        // The vehicle can re-send a request for the same seq several times before
                        // the reply lands. Only the first ask for a seq counts as progress. The
                        // count == 1 case lets a one-item upload advance even though seq 0 also
                        // equals the starting value.
                        if (wasRequested == 0 && (req != highestRequested || count == 1))
                        {
                            highestRequested = req;
                            // Publish the requested seq before the send so a retransmit
                            // timeout resends the right item.
                            System.Threading.Volatile.Write(ref lastRequested, req);
                            advance = true;
                        }
                        else
                        {
                            advance = false;
                        }
                        // Progress reports how many items the vehicle has asked for so far. For
                        // example, if seq 4 of 10 is requested, the report is (5, 10). The guard
                        // keeps the index from going past the total.
                        int next = highestRequested + 1;
                        if (next <= count) { progress?.Report((next, count)); }
                        // A new seq is always sent, even when it does not count as progress.
                        if (wasRequested == 0)
                        {
                            try { sendItem(req); }
                            catch (Exception ex) { LogFtpDebug($"[{tag}] item send failed: {ex.Message}"); }
                        }
                        else
                        {
                            LogFtpDebug($"[{tag}] duplicate request for seq {req} while still in flight (dedupe)");
                        }
                        // Only wake the wait loop on real progress; duplicate re-requests
                        // must not reset the retry clock.
                        if (advance)
                        {
                            // A late packet can arrive after the dialog has ended. Releasing the
                            // semaphore then may throw ObjectDisposedException, which is ignored.
                            try { advanced.Release(); }
                            catch (ObjectDisposedException) { }
                        }
                        break;
                    }
                    case (uint)MAVLink.MAVLINK_MSG_ID.MISSION_ACK:
                    {
                        if (!(packet.data is mavlink_mission_ack_t ack)) return;
                        if (ack.mission_type != missionType) return;
                        if (ack.type == (byte)MAV_MISSION_RESULT.MAV_MISSION_ACCEPTED)
                        {
                            progress?.Report((count, count));
                            // TrySetResult is used because the vehicle may repeat its ACK. Only
                            // the first result counts, and later calls do nothing.
                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            LogFtpDebug($"[{tag}] vehicle rejected upload, result={(MAV_MISSION_RESULT)ack.type}");
                            tcs.TrySetResult(false);
                        }
                        break;
                    }
                }
            }

            // The handler is attached before the first send, so a fast reply to MISSION_COUNT is
            // not lost. The finally block detaches it on every exit path.
            PacketReceived += OnPacket;
            try
            {
                // Initial MISSION_COUNT.
                SendCount();
                progress?.Report((0, count));

                int retries = 0;
                var overall = System.Diagnostics.Stopwatch.StartNew();
                while (true)
                {
                    bool phaseAdvanced;
                    // WaitAsync returns false when MissionItemTimeoutMs passes without a Release.
                    // That timeout is what drives retransmission.
                    try { phaseAdvanced = await advanced.WaitAsync(MissionItemTimeoutMs, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { LogFtpDebug($"[{tag}] cancelled by caller"); CancelMissionTransfer(missionType); return false; }

                    // The ACK handler releases nothing, so a completed result is noticed only on
                    // the next wake-up or timeout. Checking it before the retry logic keeps an
                    // accepted upload from being cancelled.
                    if (tcs.Task.IsCompleted)
                    {
                        // A rejected upload still sends a cancel, so both sides drop any
                        // half-written transfer state.
                        if (!tcs.Task.Result) CancelMissionTransfer(missionType);
                        return tcs.Task.Result;
                    }
                    if (phaseAdvanced) { retries = 0; continue; } // item requested → stall clock resets

                    // There are two limits. Five timeouts in a row without progress end the
                    // dialog, and so does 60 s in total, even while items keep trickling in.
                    if (++retries > MissionItemMaxRetries || overall.ElapsedMilliseconds > MissionOverallTimeoutMs)
                    {
                        LogFtpDebug($"[{tag}] giving up at seq {Volatile.Read(ref lastRequested)} after {retries} retries / {overall.ElapsedMilliseconds}ms");
                        CancelMissionTransfer(missionType);
                        return false;
                    }
                    int seq = Volatile.Read(ref lastRequested);
                    LogFtpDebug($"[{tag}] no progress, retransmitting {(seq < 0 ? "MISSION_COUNT" : $"seq {seq}")} ({retries}/{MissionItemMaxRetries})");
                    // If the vehicle never asked for an item, the MISSION_COUNT may have been
                    // lost, so the dialog restarts from the count.
                    if (seq < 0) SendCount();
                    else sendItem(seq);
                }
            }
            finally { PacketReceived -= OnPacket; }
        }

        // ------------------------------------------------------------------
        // Mission item transfer (downloads)
        // ------------------------------------------------------------------

        // Ordered item download, the inverse of the upload state machine:
        // MISSION_REQUEST_LIST → vehicle answers MISSION_COUNT → each item is
        // requested in order with MISSION_REQUEST_INT → finish with
        // MISSION_ACK(ACCEPTED). Items are kept in a seq-keyed dictionary so a
        // duplicated or late item can't corrupt the ordered output. On timeout
        // the last wanted request is issued again.
        private async Task<List<MissionItemData>?> DownloadTypedItemsAsync(
            byte missionType, string tag, IProgress<(int Idx, int Total)>? progress, CancellationToken ct)
        {
            if (!IsConnected) return null;
            var tcs = new TaskCompletionSource<List<MissionItemData>>(TaskCreationOptions.RunContinuationsAsynchronously);
            var advanced = new SemaphoreSlim(0);
            // Accepted items keyed by seq; assembled ordered below.
            Dictionary<int, MissionItemData> byseq = new Dictionary<int, MissionItemData>();
            int expected = -1;        // MISSION_COUNT announced size for this run
            int nextWanted = 0;

            void RequestList() => SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_REQUEST_LIST, new MAVLink.mavlink_mission_request_list_t
            {
                target_system = _targetSystemId,
                target_component = _targetComponentId,
                mission_type = missionType
            });

            void RequestItem(int seq) => SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_REQUEST_INT, new MAVLink.mavlink_mission_request_int_t
            {
                seq = (ushort)seq,
                target_system = _targetSystemId,
                target_component = _targetComponentId,
                mission_type = missionType
            });

            void Finish()
            {
                SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_ACK, new MAVLink.mavlink_mission_ack_t
                {
                    type = (byte)MAVLink.MAV_MISSION_RESULT.MAV_MISSION_ACCEPTED,
                    target_system = _targetSystemId,
                    target_component = _targetComponentId,
                    mission_type = missionType
                });
                // The items are assembled in seq order. The count reported can be lower than
                // expected only if Finish runs without every seq, which the path above does not
                // do.
                var assembled = new List<MissionItemData>(byseq.Count);
                var seqs = new List<int>(byseq.Keys);
                seqs.Sort();
                foreach (var s in seqs) assembled.Add(byseq[s]);
                progress?.Report((assembled.Count, expected));
                tcs.TrySetResult(assembled);
            }

            void OnPacket(MAVLinkMessage packet)
            {
                // Packets that arrive after Finish are ignored, so a late duplicate cannot report
                // progress again or send a second ACK.
                if (packet.data == null || tcs.Task.IsCompleted) return;
                switch (packet.msgid)
                {
                    case (uint)MAVLink.MAVLINK_MSG_ID.MISSION_COUNT:
                    {
                        if (packet.data is not MAVLink.mavlink_mission_count_t mc) return;
                        // Only the first MISSION_COUNT in a run sets the size. A repeated count,
                        // such as one sent after a retried MISSION_REQUEST_LIST, cannot reset
                        // progress.
                        if (mc.mission_type != missionType || expected >= 0) return;
                        expected = mc.count;
                        // An empty table finishes at once with an empty list, and the vehicle
                        // still gets an ACK.
                        if (expected == 0) Finish();
                        else RequestItem(0);
                        break;
                    }
                    case (uint)MAVLink.MAVLINK_MSG_ID.MISSION_ITEM_INT:
                    {
                        if (packet.data is not MAVLink.mavlink_mission_item_int_t item) return;
                        // Items with a seq outside the announced count are dropped, as are items
                        // that arrive before the count is known.
                        if (item.mission_type != missionType || expected < 0 || item.seq >= expected) return;
                        // The first copy of a seq is kept, so a duplicate never overwrites an item
                        // already stored.
                        if (!byseq.ContainsKey(item.seq)) byseq[item.seq] = new MissionItemData
                        {
                            Seq = item.seq, Command = item.command, Frame = item.frame,
                            Param1 = item.param1, Param2 = item.param2, Param3 = item.param3, Param4 = item.param4,
                            Lat = item.x / 1e7, Lon = item.y / 1e7, Alt = item.z,
                            Autocontinue = item.autocontinue
                        };
                        // Request the next missing index as soon as the contiguous
                        // prefix grows.
                        while (byseq.ContainsKey(nextWanted) && nextWanted < expected) nextWanted++;
                        progress?.Report((byseq.Count, expected));
                        if (nextWanted >= expected) Finish();
                        else
                        {
                            try { RequestItem(nextWanted); } catch (Exception) { }
                        }
                        break;
                    }
                    default:
                        return;
                }
                // Any accepted count or item packet counts as progress and resets the retry clock.
                // Other message types return early and do not.
                try { advanced.Release(); }
                catch (ObjectDisposedException) { }
            }

            PacketReceived += OnPacket;
            try
            {
                RequestList();

                int retries = 0;
                var overall = System.Diagnostics.Stopwatch.StartNew();
                while (true)
                {
                    bool phaseAdvanced;
                    try { phaseAdvanced = await advanced.WaitAsync(MissionItemTimeoutMs, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { LogFtpDebug($"[{tag}] cancelled by caller"); CancelMissionTransfer(missionType); return null; }

                    // The result is checked before the timeout branch, so a download that finished
                    // during the wait is never retried or cancelled.
                    if (tcs.Task.IsCompleted) return tcs.Task.Result;
                    if (phaseAdvanced) { retries = 0; continue; } // item arrived → stall clock resets

                    if (++retries > MissionItemMaxRetries || overall.ElapsedMilliseconds > MissionOverallTimeoutMs)
                    {
                        LogFtpDebug($"[{tag}] giving up with {byseq.Count}/{expected} items after {retries} retries / {overall.ElapsedMilliseconds}ms");
                        CancelMissionTransfer(missionType);
                        return null;
                    }
                    LogFtpDebug($"[{tag}] no progress, re-requesting {(expected < 0 ? "MISSION_COUNT" : $"seq {nextWanted}")} ({retries}/{MissionItemMaxRetries})");
                    // Before a count is known, the whole list is requested again. After that, only
                    // the lowest missing item is requested.
                    if (expected < 0) RequestList();
                    else RequestItem(nextWanted);
                }
            }
            finally { PacketReceived -= OnPacket; }
        }

        /// <summary>Raised when a fence download completes with parsed
        /// geometry.</summary>
        public event Action<FenceGeometryData>? FenceDownloaded;

        /// <summary>Same idea for rally points.</summary>
        public event Action<IReadOnlyList<RallyPointData>>? RallyPointsDownloaded;

        /// <summary>
        /// Retrieves the vehicle's mission items (missiontype 0) in order.
        /// Returns null when not connected or when the download fails.
        /// </summary>
        public Task<List<MissionItemData>?> DownloadMissionAsync(
            IProgress<(int Idx, int Total)>? progress = null, CancellationToken ct = default)
        {
            return DownloadTypedItemsAsync(0, "DownloadMission", progress, ct);
        }

        /// <summary>
        /// Retrieves the vehicle's fence geometry and returns it parsed.
        /// Backed by the generic ordered download (missiontype 1); the
        /// geometry is then re-assembled into polygons, circles and the
        /// return-point. Raises the FenceDownloaded event.
        /// </summary>
        public async Task<FenceGeometryData?> DownloadFenceAsync(
            IProgress<(int Idx, int Total)>? progress = null, CancellationToken ct = default)
        {
            var items = await DownloadTypedItemsAsync(1, "DownloadFence", progress, ct)
                .ConfigureAwait(false);
            if (items is null) return null;
            var fence = ParseFenceItems(items);
            FenceDownloaded?.Invoke(fence);
            return fence;
        }

        /// <summary>
        /// Retrieves the vehicle's rally table (missiontype 2) and returns it
        /// as an ordered rally list. Raises RallyPointsDownloaded.
        /// </summary>
        public async Task<List<RallyPointData>?> DownloadRallyPointsAsync(
            IProgress<(int Idx, int Total)>? progress = null, CancellationToken ct = default)
        {
            var items = await DownloadTypedItemsAsync(2, "DownloadRally", progress, ct)
                .ConfigureAwait(false);
            if (items is null) return null;
            // The items are already ordered, so this sort only guards against an unordered input.
            var pts = items.OrderBy(i => i.Seq).Select(i => new RallyPointData
            {
                Lat = i.Lat, Lon = i.Lon, Alt = i.Alt, Frame = i.Frame, Command = i.Command
            }).ToList();
            RallyPointsDownloaded?.Invoke(pts);
            return pts;
        }

        // Reassembles fence geometry from the typed item run. Runs of
        // FENCE_POLYGON_VERTEX_* items with the same command are polygons,
        // INCLUSION_CIRCLE/EXCLUSION_CIRCLE lift to FenceCircleData,
        // FENCE_RETURN_POINT to ReturnPoint. Anything else lands in
        // Unrecognized. Vertex count comes from param1 of the first vertex;
        // if absent or inconsistent the run's actual length is authoritative.
        private static FenceGeometryData ParseFenceItems(List<MissionItemData> items)
        {
            var ordered = items.OrderBy(i => i.Seq).ToList();
            var polygons = new List<FencePolygonData>();
            var circles = new List<FenceCircleData>();
            var unrecognized = new List<MissionItemData>();
            (double Lat, double Lon)? returnPoint = null;

            int i = 0;
            while (i < ordered.Count)
            {
                var item = ordered[i];
                switch ((MAV_CMD)item.Command)
                {
                    case MAV_CMD.FENCE_POLYGON_VERTEX_INCLUSION:
                    case MAV_CMD.FENCE_POLYGON_VERTEX_EXCLUSION:
                    {
                        // Consume the contiguous run of same-bit vertexes.
                        int runEnd = 1;
                        // A run ends at the first item with a different command, so inclusion and
                        // exclusion vertices never merge into one polygon.
                        while (i + runEnd < ordered.Count &&
                               ordered[i + runEnd].Command == item.Command) runEnd++;
                        // param1 of the first vertex holds the polygon's vertex count. It is used
                        // only when it is 3 or more and fits in the run. For example, if param1 is
                        // 4 and the run is 7 long, this gives a 4-vertex polygon, and the next 3
                        // vertices start a new polygon on the next pass.
                        int wanted = (int)Math.Round(item.Param1);
                        // A run shorter than 3 is still emitted as it is, using its actual length.
                        int take = (wanted >= 3 && wanted <= runEnd) ? wanted : runEnd;
                        polygons.Add(new FencePolygonData
                        {
                            IsInclusion = item.Command == (ushort)MAV_CMD.FENCE_POLYGON_VERTEX_INCLUSION,
                            Vertices = ordered.Skip(i).Take(take).Select(v => (v.Lat, v.Lon)).ToList()
                        });
                        // The loop continues here instead of breaking, because the shared i++
                        // below would skip one extra item.
                        i += take;
                        continue;
                    }
                    case MAV_CMD.FENCE_CIRCLE_INCLUSION:
                    case MAV_CMD.FENCE_CIRCLE_EXCLUSION:
                        circles.Add(new FenceCircleData
                        {
                            IsInclusion = item.Command == (ushort)MAV_CMD.FENCE_CIRCLE_INCLUSION,
                            Lat = item.Lat,
                            Lon = item.Lon,
                            RadiusMeters = item.Param1
                        });
                        break;
                    case MAV_CMD.FENCE_RETURN_POINT:
                        returnPoint = (item.Lat, item.Lon);
                        break;
                    default:
                        unrecognized.Add(item);
                        break;
                }
                i++;
            }

            return new FenceGeometryData
            {
                Polygons = polygons,
                Circles = circles,
                ReturnPoint = returnPoint,
                Unrecognized = unrecognized,
                ItemCount = ordered.Count
            };
        }

        // Resolves a user-entered mode string (e.g. "Loiter", "LOITER", "5") to the
        // numeric custom_mode for the vehicle's MAVLink mode enum. ArduPilot mode
        // names are the standard MAVLink Copter/Plane/Rover/Sub mode names, so a
        // case-insensitive enum parse covers the common case; a bare integer is used
        // verbatim for anything the enum doesn't name.
        public bool TryResolveFlightMode(string modeName, out uint modeVal)
        {
            modeVal = 0;
            bool resolved = false;
            // Names are trimmed and upper-cased, so " loiter " resolves the same as "LOITER".
            string n = modeName.Trim().ToUpperInvariant();
            switch (_vehicleType)
            {
                case (byte)MAV_TYPE.QUADROTOR:
                case (byte)MAV_TYPE.HELICOPTER:
                case (byte)MAV_TYPE.HEXAROTOR:
                case (byte)MAV_TYPE.OCTOROTOR:
                case (byte)MAV_TYPE.TRICOPTER:
                case (byte)MAV_TYPE.COAXIAL:
                    if (Enum.TryParse<COPTER_MODE>(n, true, out var copter)) { modeVal = (uint)copter; resolved = true; }
                    break;
                case (byte)MAV_TYPE.FIXED_WING:
                    if (Enum.TryParse<PLANE_MODE>(n, true, out var plane)) { modeVal = (uint)plane; resolved = true; }
                    break;
                case (byte)MAV_TYPE.GROUND_ROVER:
                    if (Enum.TryParse<ROVER_MODE>(n, true, out var rover)) { modeVal = (uint)rover; resolved = true; }
                    break;
                case (byte)MAV_TYPE.SUBMARINE:
                    if (Enum.TryParse<SUB_MODE>(n, true, out var sub)) { modeVal = (uint)sub; resolved = true; }
                    break;
            }
            // The raw string is parsed here, not the upper-cased n. A numeric mode is accepted
            // only when no enum name matched, and it also works for vehicle types not listed
            // above.
            if (!resolved && uint.TryParse(modeName, out uint raw)) { modeVal = raw; resolved = true; }
            return resolved;
        }

        // Sends a fire-and-forget reposition to the vehicle. Does NOT wait for the
        // vehicle to arrive. Altitude is relative to home (GLOBAL_RELATIVE_ALT_INT).
        public bool SendReposition(double lat, double lon, float alt)
        {
            if (!IsConnected || _stream == null) return false;

            // The typemask flags combined here are cast down to ushort. The unchecked block keeps
            // that narrowing from throwing when checked arithmetic is enabled.
            unchecked
            {
                var cmd = new mavlink_set_position_target_global_int_t
                {
                    type_mask = (ushort)((
                        POSITION_TARGET_TYPEMASK.VX_IGNORE  |
                        POSITION_TARGET_TYPEMASK.VY_IGNORE  |
                        POSITION_TARGET_TYPEMASK.VZ_IGNORE  |
                        POSITION_TARGET_TYPEMASK.AX_IGNORE  |
                        POSITION_TARGET_TYPEMASK.AY_IGNORE  |
                        POSITION_TARGET_TYPEMASK.AZ_IGNORE  |
                        POSITION_TARGET_TYPEMASK.YAW_IGNORE |
                        POSITION_TARGET_TYPEMASK.YAW_RATE_IGNORE)),
                    lat_int = (int)(lat * 1e7),
                    lon_int = (int)(lon * 1e7),
                    alt = alt,
                    time_boot_ms = 0,
                    target_system = _targetSystemId,
                    target_component = _targetComponentId,
                    coordinate_frame = (byte)MAV_FRAME.GLOBAL_RELATIVE_ALT_INT
                };

                var parser = new MavlinkParse(false);
                // 255 is the sender system id used for every packet built in this file.
                byte[] packet = parser.GenerateMAVLinkPacket20(
                    MAVLINK_MSG_ID.SET_POSITION_TARGET_GLOBAL_INT,
                    cmd,
                    false,
                    GcsSystemId,
                    (int)MAV_COMPONENT.MAV_COMP_ID_MISSIONPLANNER,
                    GetNextSequenceNumber());

                // Writes share _writeLock with every other writer, so packet bytes from different
                // threads never interleave on the stream.
                try
                {
                    lock (_writeLock)
                    {
                        _stream.Write(packet, 0, packet.Length);
                        _stream.Flush();
                    }
                    LogFtpDebug($"[SendReposition] Sent reposition: lat={lat}, lon={lon}, alt={alt}");
                    return true;
                }
                catch (Exception ex)
                {
                    LogFtpDebug($"[SendReposition] Write failed: {ex.Message}");
                    return false;
                }
            }
        }
        
        // ===================================================================
        // RAW WRITE PASSTHROUGH — for callers that build their own MAVLink
        // packet and just need the bytes onto the wire. Serialized through
        // the same _writeLock as every other MavLinkService write.
        // ===================================================================
        public void SendRawPacket(byte[] packet)
        {
            if (!IsConnected || _stream == null) return;
            try
            {
                lock (_writeLock)
                {
                    _stream.Write(packet, 0, packet.Length);
                    _stream.Flush();
                }
            }
            catch (Exception ex)
            {
                LogFtpDebug($"[SendRawPacket] Write failed: {ex.Message}");
            }
        }

        // ===================================================================
        // DataFlash log commands — fire-and-forget, no ack/retry.
        // ===================================================================
        public void RequestLogList(ushort start = 0, ushort end = 0xFFFF)
        {
            if (!IsConnected || _stream == null) return;
            var cmd = new mavlink_log_request_list_t
            {
                start = start,
                end = end,
                target_system = _targetSystemId,
                target_component = _targetComponentId
            };
            var parser = new MavlinkParse(false);
            byte[] packet = parser.GenerateMAVLinkPacket20(
                MAVLINK_MSG_ID.LOG_REQUEST_LIST, cmd, false, GcsSystemId,
                (int)MAV_COMPONENT.MAV_COMP_ID_MISSIONPLANNER, GetNextSequenceNumber());
            SendRawPacket(packet);
        }

        public void RequestLogData(ushort logId, uint offset, uint bytesCount)
        {
            if (!IsConnected || _stream == null) return;
            var cmd = new mavlink_log_request_data_t
            {
                id = logId,
                ofs = offset,
                count = bytesCount,
                target_system = _targetSystemId,
                target_component = _targetComponentId
            };
            var parser = new MavlinkParse(false);
            byte[] packet = parser.GenerateMAVLinkPacket20(
                MAVLINK_MSG_ID.LOG_REQUEST_DATA, cmd, false, GcsSystemId,
                (int)MAV_COMPONENT.MAV_COMP_ID_MISSIONPLANNER, GetNextSequenceNumber());
            SendRawPacket(packet);
        }

        public void RequestLogEnd()
        {
            if (!IsConnected || _stream == null) return;
            var cmd = new mavlink_log_request_end_t
            {
                target_system = _targetSystemId,
                target_component = _targetComponentId
            };
            var parser = new MavlinkParse(false);
            byte[] packet = parser.GenerateMAVLinkPacket20(
                MAVLINK_MSG_ID.LOG_REQUEST_END, cmd, false, GcsSystemId,
                (int)MAV_COMPONENT.MAV_COMP_ID_MISSIONPLANNER, GetNextSequenceNumber());
            SendRawPacket(packet);
        }

        public void RequestLogErase()
        {
            if (!IsConnected || _stream == null) return;
            var cmd = new mavlink_log_erase_t
            {
                target_system = _targetSystemId,
                target_component = _targetComponentId
            };
            var parser = new MavlinkParse(false);
            byte[] packet = parser.GenerateMAVLinkPacket20(
                MAVLINK_MSG_ID.LOG_ERASE, cmd, false, GcsSystemId,
                (int)MAV_COMPONENT.MAV_COMP_ID_MISSIONPLANNER, GetNextSequenceNumber());
            SendRawPacket(packet);
        }

        /// <summary>
        /// Test-only entry point: raises TelemetryReceived with the given data.
        /// Has no side effects on the real serial / TCP path.
        /// </summary>
        public void RaiseTelemetryReceivedForTest(TelemetryData data)
        {
            TelemetryReceived?.Invoke(data);
        }

        // ===================================================================
        // COMPASSMOT — motor interference check.
        // PREFLIGHT_CALIBRATION with param6 = 1 starts the autopilot's compassmot
        // run; COMPASSMOT_STATUS frames (HandleCompassMotStatus) feed the live
        // readout.
        // ===================================================================
        public Task<MAV_RESULT?> StartCompassMotAsync()
        {
            // In the argument list, param6 = 1 selects the compassmot run. The values 3000 and 1
            // follow the seven params and are passed through to SendCommandLongAckAsync.
            return SendCommandLongAckAsync((ushort)MAV_CMD.PREFLIGHT_CALIBRATION,
                0, 0, 0, 0, 0, 1, 0, 3000, 1);
        }

        public async Task<bool> StopCompassMotAsync()
        {
            // Stop: acknowledge the calibration command; the ack is sent twice.
            bool sent = SendCommandAck((ushort)MAV_CMD.PREFLIGHT_CALIBRATION, MAV_RESULT.ACCEPTED);
            // A short gap is left between the two ACKs so they are not sent back to back. The stop
            // counts as sent if either write succeeded.
            await Task.Delay(50).ConfigureAwait(false);
            bool sent2 = SendCommandAck((ushort)MAV_CMD.PREFLIGHT_CALIBRATION, MAV_RESULT.ACCEPTED);
            return sent || sent2;
        }

        private void HandleCompassMotStatus(MAVLinkMessage packet)
        {
            var m = (mavlink_compassmot_status_t)packet.data;
            CompassMotStatusReceived?.Invoke(new CompassMotSample(
                ThrottlePercent: m.throttle / 10.0,
                CurrentA: m.current,
                InterferencePercent: m.interference,
                CompX: m.CompensationX,
                CompY: m.CompensationY,
                CompZ: m.CompensationZ));
        }

        public string? CurrentFirmwareGitHash { get; private set; }

        public List<string> GetAvailablePorts()
        {
            // Debounce callers from re-enumerating the serial ports on every
            // UI tick: results are cached for 2 s. If enumeration fails, an
            // empty list is returned.
            if ((DateTime.UtcNow - _lastPortQueryTime).TotalMilliseconds < 2000)
                return _cachedPorts;

            try
            {
                // On any other platform, enumeration is skipped, nothing is cached, and an empty
                // list is returned.
                if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                {
                    var ports = FirmwareUploader.PortNames().Distinct().ToList();

                    // Windows only: keep just the ports the port-info provider
                    // also reports. A failing lookup leaves the plain list.
                    if (OperatingSystem.IsWindows())
                    {
                        try
                        {
                            var wmiPorts = App.PortInfoProvider.GetPortInfo(false);
                            // If the provider returns an empty or null map, the plain list is
                            // kept, so a lookup with no data never hides every port.
                            if (wmiPorts is { Count: > 0 })
                            {
                                ports = ports.Where(p => wmiPorts.ContainsKey(p)).ToList();
                            }
                        }
                        catch (Exception)
                        {
                            // Query failed entirely — return ports from GetPortNames() directly.
                        }
                    }

                    // Only a successful enumeration refreshes the cache. After a failure, the next
                    // call tries again at once.
                    _cachedPorts = ports;
                    _lastPortQueryTime = DateTime.UtcNow;
                    return _cachedPorts;
                }
            }
            catch (Exception)
            {
                // SerialPort.GetPortNames() can throw on some platforms.
            }

            return new List<string>();
        }

        private void LogDebug(string msg) => _connectionSink.Write(msg);

        public void ConnectSerial(string portName, int baudRate)
        {
            // Any earlier link is torn down first, so the old reader threads and stream are never
            // left running next to the new ones.
            Disconnect(false, true);
            _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            _serialPort.ReadBufferSize = 1024 * 1024;
            _serialPort.WriteBufferSize = 1024 * 1024;
            _serialPort.ReadTimeout = 1000;
            _serialPort.WriteTimeout = 1000;
            _serialPort.Open();
            _cts = new CancellationTokenSource();
            // The stream is created before StartThreads so the threads see a live stream.
            // IsConnected is set last, so no send runs before the link is ready.
            _stream = new SafeSerialStream(_serialPort, _cts.Token);
            StartThreads();
            IsConnected = true;
        }

        public void ConnectTcp(string host, int port)
        {
            Disconnect(false, true);
            _tcpClient = new TcpClient();
            Task connectTask = _tcpClient.ConnectAsync(host, port);
            bool completed;
            // An AggregateException means the connect finished by failing. It counts as completed,
            // and IsFaulted below turns it into the real exception.
            try { completed = connectTask.Wait(TimeSpan.FromSeconds(TcpConnectTimeoutSeconds)); }
            catch (AggregateException) { completed = true; }
            if (!completed)
            {
                try { _tcpClient.Close(); } catch { }
                _tcpClient = null;
                // On timeout, the client is closed and cleared so the next connect starts from a
                // clean state.
                throw new TimeoutException($"TCP connection to {host}:{port} timed out after {TcpConnectTimeoutSeconds}s.");
            }
            if (connectTask.IsFaulted)
            {
                try { _tcpClient.Close(); } catch { }
                _tcpClient = null;
                throw connectTask.Exception?.GetBaseException() ?? new IOException($"TCP connection to {host}:{port} failed.");
            }
            _tcpClient.NoDelay = true;
            _tcpClient.SendTimeout = 1000;
            _stream = _tcpClient.GetStream();
            // The handshake is sent before the reader threads start, so it is the first line
            // written on the socket.
            SendRelayGcsHandshake(host);
            StartThreads();
            IsConnected = true;
        }

        // Sends the relay's GCS handshake line, but only when a token is set and
        // the TCP host is the configured relay.
        private void SendRelayGcsHandshake(string host)
        {
            string token = RelayGcsToken;
            if (string.IsNullOrWhiteSpace(token) || _stream == null) return;
            // The token goes only to the configured relay host. If the host does not match, the
            // token is not sent.
            if (!IsConfiguredRelayHost(host, RelayBaseUrl, ResolveRemoteAddress()))
            {
                LogDebug("[ConnectTcp] Not the configured relay host; GCS handshake withheld");
                return;
            }
            try
            {
                // The handshake is one ASCII line made of the prefix, a space, the trimmed token
                // and a newline.
                byte[] hello = Encoding.ASCII.GetBytes("GCSX1-GCS " + token.Trim() + "\n");
                lock (_writeLock)
                {
                    _stream.Write(hello, 0, hello.Length);
                    _stream.Flush();
                }
                LogDebug("[ConnectTcp] Sent GCSX1-GCS handshake");
            }
            catch (Exception ex)
            {
                LogDebug("[ConnectTcp] GCS handshake write failed (continuing unauthenticated): " + ex.Message);
            }
        }

        public static bool IsConfiguredRelayHost(string tcpHost, string? relayBaseUrl, IPAddress? connectedAddress, Func<string, IPAddress[]>? resolve = null)
        {
            if (string.IsNullOrWhiteSpace(tcpHost)) return false;
            if (!RelayEndpoint.TryCreate(relayBaseUrl, out var endpoint) || endpoint is null) return false;
            string relayHost = endpoint.BaseUri.IdnHost;
            // The host names are compared without case and without a trailing dot. For example,
            // "Relay.Example." matches "relay.example".
            if (string.Equals(tcpHost.Trim().TrimEnd('.'), relayHost.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
                return true;
            if (connectedAddress == null) return false;
            try
            {
                // A resolve function can be passed in so tests can avoid DNS. A lookup that throws
                // is treated as no match.
                IPAddress[] candidates = resolve != null ? resolve(relayHost) : ResolveWithTimeout(relayHost);
                IPAddress connected = connectedAddress.IsIPv4MappedToIPv6 ? connectedAddress.MapToIPv4() : connectedAddress;
                foreach (IPAddress candidate in candidates)
                {
                    IPAddress normalized = candidate.IsIPv4MappedToIPv6 ? candidate.MapToIPv4() : candidate;
                    if (normalized.Equals(connected)) return true;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
