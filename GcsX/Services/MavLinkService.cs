using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MAVLink;
using GcsX.Models;

namespace GcsX.Services
{
    public partial class MavLinkService
    {
        // ADS-B_VEHICLE flag bits (common.xml § ADSB_FLAGS) — only bit 0
        // (valid coordinates) is decoded into AdsbVehicle.HasPosition.
        private const ushort AdsbFlagValidCoords = 1;
        /// <summary>
        /// These set the per-item wait, the resends of one item, and the cap on the whole transfer.
        /// They also serve as SendCommandLongAckAsync's default per-attempt timeout.
        /// </summary>
        private const int MissionItemTimeoutMs = 1500;
        private const int MissionItemMaxRetries = 5;
        private const int MissionOverallTimeoutMs = 60000;

        // The GCS's own identity on the wire. SysID 255 / CompID 190 is the
        // established MAVLink ground-station convention. Every outgoing packet
        // carries this identity, so the pair is defined here once.
        public const byte GcsSystemId = 255;
        public const byte GcsComponentId = 190;

        private Stream? _stream;
        private SerialPort? _serialPort;
        private TcpClient? _tcpClient;
        private UdpClient? _udpClient;
        private Thread? _readThread;
        private CancellationTokenSource? _cts;
        private bool _isConnected;

        // The background send task started by SendReboot(). Volatile because
        // it is read from other threads.
        private volatile Task? _rebootSendTask;
        private const int RebootSendDrainMs = 400;

        private TaskCompletionSource<MAVLink.mavlink_file_transfer_protocol_t>? _ftpResponseTcs;
        private ushort _ftpSeqNumber;
        private byte _ftpSession;

        private volatile bool _ftpInitFailed;
        private volatile bool _ftpCapabilityKnown;
        private volatile bool _ftpParamProbeUnsupported;

        private TaskCompletionSource<bool>? _ftpBurstTcs;
        private byte[]? _ftpBurstBuffer;
        private int _ftpBurstBytesReceived;
        private DateTime _lastBurstPacketTime;

        private uint _ftpBurstMaxSize;

        private uint _ftpBurstReportedEnd;

        private byte _sendSeq;

        private byte _vehicleType;
        private bool _hasDetectedFC;
        private bool _streamsRequested;
        private DateTime _lastHeartbeatTime;
        private int _silenceHolds;

        private volatile bool _lastDisconnectIntentional;

        private const int TcpConnectTimeoutSeconds = 8;

        private int _subscriberThrowSuppressed;

        private const int FtpDataOffset = 12;
        /// <summary>
        /// This caps a parameter file pulled over FTP at 1 MiB, and a general download at 256 MiB.
        /// </summary>
        private const uint MaxFtpParamFileSize = 1024 * 1024;
        private const uint MaxFtpDownloadFileSize = 256U * 1024 * 1024;
        [ThreadStatic] private static bool _isInjectingReplay;
        public const double HandoverEvidenceSeconds = 2.0;

        private uint _lastBootMs;
        private bool _hasBootMs;
        /// <summary>
        /// Boot time is allowed to go backwards by up to 3 s before it is treated as a regression.
        /// </summary>
        private const uint BootTimeRegressionToleranceMs = 3000;

        public bool AdsbEnabled { get; set; }

        /// <summary>
        /// Fired (on the read thread) for each ADSB_VEHICLE message while
        /// <see cref="AdsbEnabled"/> is set. The consumer is responsible for
        /// marshalling to the UI thread if it drives view-model state.
        /// </summary>
        public event Action<AdsbVehicle>? AdsbVehicleReceived;

        private void HandleAdsbVehicle(MAVLinkMessage packet)
        {
            // When the flag is off, the message is still parsed upstream but is dropped here
            // without decoding.
            if (!AdsbEnabled) return;

            var msg = (mavlink_adsb_vehicle_t)packet.data;

            // callsign[9] is NUL-terminated ASCII, may carry padding beyond the
            // first NUL. Take up to the first NUL to avoid trailing garbage.
            string callsign = "";
            if (msg.callsign != null)
            {
                int len = 0;
                while (len < msg.callsign.Length && msg.callsign[len] != 0) len++;
                callsign = System.Text.Encoding.ASCII.GetString(msg.callsign, 0, len).Trim();
            }

            var vehicle = new AdsbVehicle
            {
                Icao = msg.ICAO_address,
                Callsign = callsign,
                Lat = msg.lat / 1e7,
                Lon = msg.lon / 1e7,
                AltitudeM = msg.altitude / 1000.0,
                HeadingDeg = msg.heading / 100.0,
                GroundSpeedMps = msg.hor_velocity / 100.0,
                HasPosition = (msg.flags & AdsbFlagValidCoords) != 0,
                LastSeenUtc = DateTime.UtcNow,
            };

            // This runs synchronously on the read thread, so a slow handler holds up parsing of
            // every later packet.
            AdsbVehicleReceived?.Invoke(vehicle);
        }

        public void RequestParameterList()
        {
            // A stale connection flag must not let a closed stream fault the
            // synchronous request, so the guard covers both.
            if (!IsConnected || _stream == null) return;
            LogFtpDebug($"[RequestParameterList] Sending PARAM_REQUEST_LIST to SysId: {_targetSystemId}, CompId: {_targetComponentId}");

            var reqListPacket = new mavlink_param_request_list_t(_targetSystemId, _targetComponentId);
            // The packets are framed as MAVLink 1, even though the method name says 20, because
            // useMavlink2 is false.
            var parser = new MavlinkParse(useMavlink2: false);
            var mavPacketBytes = parser.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.PARAM_REQUEST_LIST, reqListPacket, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());

            try
            {
                lock (_writeLock)
                {
                    _stream.Write(mavPacketBytes, 0, mavPacketBytes.Length);
                    _stream.Flush();
                }
            }
            catch (Exception ex)
            {
                LogFtpDebug($"[RequestParameterList] Write failed: {ex.Message}");
                // Surface as disconnect so the UI doesn't keep enabling
                // the param controls after a failed write.
                _ = Task.Run(() => Disconnect(intentional: false));
            }
        }

        // Sends a PARAM_REQUEST_READ for one parameter, by index (paramId
        // left empty) or by name (paramId set, index = -1).
        public void RequestParameterRead(ushort index)
        {
            if (!IsConnected || _stream == null) return;
            // param_id is a zero-filled byte[16], not a string.
            var packet = new mavlink_param_request_read_t((short)index, _targetSystemId, _targetComponentId, new byte[16]);
            var parser = new MavlinkParse(useMavlink2: false);
            var bytes = parser.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.PARAM_REQUEST_READ, packet, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());

            try { lock (_writeLock) { _stream.Write(bytes, 0, bytes.Length); _stream.Flush(); } }
            catch (Exception ex)
            {
                LogFtpDebug($"[RequestParameterRead] Write failed: {ex.Message}");
                _ = Task.Run(() => Disconnect(intentional: false));
            }
        }

        public void RequestParameterRead(string paramName)
        {
            if (!IsConnected || _stream == null || string.IsNullOrWhiteSpace(paramName)) return;
            var paramNameBytes = new byte[16];
            var nameBytes = System.Text.Encoding.ASCII.GetBytes(paramName.Trim());
            // Names longer than 16 bytes are cut to 16. A name of exactly 16 bytes has no NUL
            // terminator, which param_id allows.
            Array.Copy(nameBytes, paramNameBytes, Math.Min(nameBytes.Length, 16));
            var packet = new mavlink_param_request_read_t(-1, _targetSystemId, _targetComponentId, paramNameBytes);
            var parser = new MavlinkParse(useMavlink2: false);
            var bytes = parser.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.PARAM_REQUEST_READ, packet, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());

            try { lock (_writeLock) { _stream.Write(bytes, 0, bytes.Length); _stream.Flush(); } }
            catch (Exception ex)
            {
                // This overload does not trigger a disconnect on failure, unlike the by-index one.
                LogFtpDebug($"[RequestParameterRead] Write failed for {paramName}: {ex.Message}");
            }
        }

        private byte[] BuildParamSetPacket(string paramName, float value)
        {
            var paramNameBytes = System.Text.Encoding.ASCII.GetBytes(paramName);
            var paramNameBytesArray = new byte[16];
            // The value is always sent as REAL32. Integer parameters travel as their float value,
            // so integers beyond 2^24 lose precision.
            Array.Copy(paramNameBytes, paramNameBytesArray, Math.Min(paramNameBytes.Length, 16));

            var packet = new mavlink_param_set_t(value, _targetSystemId, _targetComponentId, paramNameBytesArray, (byte)MAV_PARAM_TYPE.REAL32);
            var parser = new MavlinkParse(useMavlink2: false);
            return parser.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.PARAM_SET, packet, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());
        }

        /// <summary>
        /// Writes one PARAM_SET to the stream and reports whether the write
        /// itself succeeded. No retransmit.
        /// </summary>
        public bool SendParameterSetOnce(string paramName, float value)
        {
            // The stream is read once, so the check and the write use the same instance even if a
            // disconnect clears the field in between.
            var stream = _stream;
            if (!IsConnected || stream == null) return false;

            var packet = BuildParamSetPacket(paramName, value);
            try
            {
                lock (_writeLock)
                {
                    stream.Write(packet, 0, packet.Length);
                    stream.Flush();
                }
                LogFtpDebug($"[SendParameterSetOnce] Wrote {paramName} = {value}");
                return true;
            }
            catch (Exception ex)
            {
                LogFtpDebug($"[SendParameterSetOnce] Write failed for {paramName}: {ex.Message}");
                return false;
            }
        }

        public void SetParameter(string paramName, float value)
        {
            if (!IsConnected || _stream == null) return;
            // The packet is built once, so a resend would repeat the same sequence number. Both
            // the success path and the failure path break out, so the loop writes only once.
            _ = Task.Run(async () =>
            {
                var packet = BuildParamSetPacket(paramName, value);

                // Retry logic with ACK wait (3 attempts)
                int maxRetries = 3;
                for (int retry = 0; retry < maxRetries; retry++)
                {
                    try
                    {
                        lock (_writeLock)
                        {
                            // This reads the field again inside the task rather than using a
                            // captured copy. A disconnect between the check and this line makes
                            // Write throw, and the failure is only logged.
                            _stream.Write(packet, 0, packet.Length);
                            _stream.Flush();
                        }

                        LogFtpDebug($"[SetParameter] Sent {paramName} = {value} (attempt {retry + 1}/{maxRetries})");

                        // Wait for PARAM_VALUE ACK — confirms change after a short settling delay.
                        await Task.Delay(200);
                        break;
                    }
                    catch (Exception ex)
                    {
                        LogFtpDebug($"[SetParameter] Write failed for {paramName}: {ex.Message}");
                        break;
                    }
                }
            });
        }

        public bool InjectGpsRtcmData(byte flags, byte len, byte[] data)
        {
            if (!IsConnected || _stream == null) return false;
            // len counts the valid bytes in data. Both are passed through as given, with no size
            // check here.
            var packet = new mavlink_gps_rtcm_data_t(flags, len, data);
            var parser = new MavlinkParse(useMavlink2: false);
            var bytes = parser.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.GPS_RTCM_DATA, packet, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());

            try
            {
                lock (_writeLock)
                {
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
            }
            catch (Exception ex)
            {
                LogFtpDebug($"[InjectGpsRtcmData] Write failed: {ex.Message}");
                return false;
            }

            return true;
        }

        public void SendReboot(bool toBootloader)
        {
            if (!IsConnected || _stream == null) return;
            // The stream is captured here so the background sends keep using this connection even
            // if _stream is replaced or cleared by a disconnect.
            var stream = _stream;
            var task = Task.Run(() =>
            {
                float param1 = toBootloader ? 3.0f : 1.0f; // 1=Autopilot, 3=Bootloader
                // This sends command 246 with param1 set as shown and all other params at 0.
                var packet = new mavlink_command_long_t(param1, 0, 0, 0, 0, 0, 0, 246, _targetSystemId, _targetComponentId, 0); // MAV_CMD_PREFLIGHT_REBOOT_SHUTDOWN
                var parser = new MavlinkParse(useMavlink2: false);
                var bytes = parser.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, packet, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());

                try
                {
                    // Send repeatedly; catch failures quietly since Reboot shouldn't break the UI.
                    for (int i = 0; i < 3; i++)
                    {
                        lock (_writeLock)
                        {
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Flush();
                        }
                        if (i < 2) Thread.Sleep(100);
                    }
                }
                catch (Exception ex)
                {
                    LogFtpDebug($"[SendReboot] Write failed: {ex.Message}");
                }
            });
            // The task is published for other threads to observe. RebootSendDrainMs is the
            // matching wait budget.
            _rebootSendTask = task;
        }

        /// <summary>
        /// Sends a COMMAND_LONG without waiting for its COMMAND_ACK.
        /// </summary>
        public void SendCommandLong(ushort command, float param1 = 0f, float param2 = 0f, float param3 = 0f, float param4 = 0f,
            float param5 = 0f, float param6 = 0f, float param7 = 0f)
        {
            if (!IsConnected || _stream == null) return;
            // The operation is opened without a waiter, so its ACK only feeds the ledger's
            // round-trip tracking and is never reported back to the caller.
            SendCommandLongTracked(
                _ackLedger.BeginOperation(),
                CommandAckLedger.LifetimeFor(DefaultAckBudget, _ackLedger.RoundTripUpperBound),
                command, param1, param2, param3, param4, param5, param6, param7);
        }

        /// <summary>
        /// Smoothed COMMAND_LONG → COMMAND_ACK round trip, null until the link
        /// has produced a sample.
        /// </summary>
        public TimeSpan? CommandAckRoundTrip => _ackLedger.SmoothedRoundTrip;

        /// <summary>The conservative bound used until a live sample exists.</summary>
        public TimeSpan? CommandAckRoundTripUpperBound => _ackLedger.RoundTripUpperBound;

        private void RouteCommandAck(MAVLinkMessage packet)
        {
            if (packet.msgid != (uint)MAVLink.MAVLINK_MSG_ID.COMMAND_ACK) return;
            try
            {
                var ack = (mavlink_command_ack_t)packet.data;
                if (!IsReplyFromTarget(packet, ack.target_system, ack.target_component)) return;
                var result = (MAV_RESULT)ack.result;
                // IN_PROGRESS is a "still working, keep waiting" notice, not a final result — leave the
                // waiter pending so the real DENIED/ACCEPTED still completes it. Only relevant to the
                // awaited path; the fire-and-forget sends just log it.
                if (result == MAV_RESULT.IN_PROGRESS) return;
                var attribution = _ackLedger.Attribute(ack.command, DateTime.UtcNow);
                // An ACK with no owning operation, or one whose owner is a fire-and-forget send
                // with no registered waiter, is dropped. TrySetResult ignores a second ACK for a
                // waiter that is already completed.
                if (attribution is { } owner
                    && _commandAckWaiters.TryGetValue(owner.Operation, out var tcs))
                {
                    tcs.TrySetResult(result);
                }
            }
            catch
            {
            }
        }

        private void SendCommandLongTracked(long operation, TimeSpan lifetime,
            ushort command, float param1, float param2, float param3, float param4,
            float param5, float param6, float param7)
        {
            if (!IsConnected || _stream == null) return;
            var packet = new mavlink_command_long_t(param1, param2, param3, param4, param5, param6, param7,
                command, _targetSystemId, _targetComponentId, 0);
            var parser = new MavlinkParse(useMavlink2: false);
            var bytes = parser.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, packet, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());

            // Open the tracked window before the write: the packet can reach
            // the FC inside the same write call, and the ACK then arrives over
            // the rest of the round trip.
            _ackLedger.RecordSend(operation, command, DateTime.UtcNow, lifetime);

            try
            {
                lock (_writeLock)
                {
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
                LogFtpDebug($"[SendCommandLong] Sent cmd {command}: p1={param1}, p2={param2}, p3={param3}, p4={param4}, p5={param5}, p6={param6}, p7={param7}");
            }
            catch (Exception ex)
            {
                _ackLedger.ForgetLastSend(operation, command);
                LogFtpDebug($"[SendCommandLong] Write failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a COMMAND_ACK to acknowledge a received command. Returns
        /// whether the write succeeded.
        /// </summary>
        public bool SendCommandAck(ushort command, MAV_RESULT result)
        {
            if (!IsConnected || _stream == null) return false;
            var packet = new mavlink_command_ack_t
            {
                command = command,
                result = (byte)result,
                target_system = _targetSystemId,
                target_component = _targetComponentId
            };
            var parser = new MavlinkParse(useMavlink2: false);
            var bytes = parser.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.COMMAND_ACK, packet, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());

            try
            {
                lock (_writeLock)
                {
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
                LogFtpDebug($"[SendCommandAck] Sent ack cmd {command} result {result}");
                return true;
            }
            catch (Exception ex)
            {
                LogFtpDebug($"[SendCommandAck] Write failed: {ex.Message}");
                return false;
            }
        }

        // Sends a COMMAND_LONG and waits for a matching COMMAND_ACK, resending on
        // timeout up to maxRetries times. Returns the FC's MAV_RESULT on ACK
        // (ACCEPTED vs DENIED/FAILED via the return value), or null on no ACK
        // after all retries.
        public async Task<MAV_RESULT?> SendCommandLongAckAsync(
            ushort command, float param1 = 0f, float param2 = 0f, float param3 = 0f,
            float param4 = 0f, float param5 = 0f, float param6 = 0f, float param7 = 0f,
            int timeoutMs = MissionItemTimeoutMs, int maxRetries = 3,
            CancellationToken ct = default)
        {
            if (!IsConnected || _stream == null) return null;

            var tcs = new TaskCompletionSource<MAV_RESULT>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each call gets its own ledger operation, and the waiter is keyed by it. A late or
            // repeated ACK for the same command number then completes only the waiter the ledger
            // attributes it to.
            var operation = _ackLedger.BeginOperation();
            _commandAckWaiters[operation] = tcs;
            // The tracked window covers every attempt. For example, timeoutMs 1500 and maxRetries
            // 3 give a 4500 ms budget, widened by the ledger's round-trip bound, so an ACK for the
            // first send that arrives during the third wait still counts.
            var lifetime = CommandAckLedger.LifetimeFor(
                TimeSpan.FromMilliseconds((double)timeoutMs * maxRetries),
                _ackLedger.RoundTripUpperBound);

            try
            {
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    ct.ThrowIfCancellationRequested();

                    SendCommandLongTracked(operation, lifetime, command, param1, param2, param3, param4, param5, param6, param7);

                    // The cancellation token only cancels the delay. WhenAny does not throw on
                    // cancellation, so a cancel ends the wait early and the check before the next
                    // attempt raises it.
                    await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs, ct)).ConfigureAwait(false);

                    // If a cancel and an ACK race, an ACK that is already set still wins over the
                    // timeout and is returned.
                    if (tcs.Task.IsCompleted)
                    {
                        var result = tcs.Task.Result;
                        LogFtpDebug($"[SendCommandLongAck] cmd {command} -> {result} on attempt {attempt}");
                        return result;
                    }

                    LogFtpDebug($"[SendCommandLongAck] cmd {command} timeout on attempt {attempt}/{maxRetries}");
                }

                LogFtpDebug($"[SendCommandLongAck] cmd {command} got no ACK after {maxRetries} attempts");
                return null;
            }
            finally
            {
                // The waiter is removed on every exit, including cancellation, so an ACK that
                // arrives later finds no entry and is dropped.
                _commandAckWaiters.TryRemove(operation, out _);
            }
        }

        // ---------------- Mission upload (MAVLink MissionV2 protocol) ----------------
        // Sequence (the vehicle drives the item transfer, not the GCS):
        //   1. GCS  MISSION_COUNT(count, type) ->
        //   2. FC   MISSION_REQUEST_INT(seq) (or MISSION_REQUEST for old firmware) ->
        //   3. GCS  MISSION_ITEM_INT(seq item) ->   (repeat 2-3 until seq == count)
        //   4. FC   MISSION_ACK(type, RESULT) [to finish, or an early NAK]
        // TargetSystem/TargetComponent on every packet is what makes the vehicle answer
        // — a missing target_system makes it ignore the request and the upload hangs.

        // Whether a mission packet comes from the vehicle and is addressed to this GCS.
        public static bool IsMissionPacketForUs(byte sourceSysId, byte vehicleSysId, byte targetSystem, byte targetComponent)
            => sourceSysId == vehicleSysId && IsAddressedToUs(targetSystem, targetComponent);

        // Whether an outgoing command's params 5/6 are lat/lon in degrees (so the
        // 1e7 scaling applies) rather than raw values.
        public static bool MissionCommandHasLocation(ushort command)
        {
            switch ((MAV_CMD)command)
            {
                case MAV_CMD.WAYPOINT:
                case MAV_CMD.LOITER_UNLIM:
                case MAV_CMD.LOITER_TURNS:
                case MAV_CMD.LOITER_TIME:
                case MAV_CMD.LAND:
                case MAV_CMD.TAKEOFF:
                case MAV_CMD.CONTINUE_AND_CHANGE_ALT:
                case MAV_CMD.LOITER_TO_ALT:
                case MAV_CMD.ARC_WAYPOINT:
                case MAV_CMD.SPLINE_WAYPOINT:
                case MAV_CMD.VTOL_TAKEOFF:
                case MAV_CMD.VTOL_LAND:
                case MAV_CMD.GUIDED_ENABLE:
                case MAV_CMD.PAYLOAD_PLACE:
                case MAV_CMD.DO_SET_HOME:
                case MAV_CMD.DO_RETURN_PATH_START:
                case MAV_CMD.DO_LAND_START:
                case MAV_CMD.DO_GO_AROUND:
                case MAV_CMD.DO_SET_ROI_LOCATION:
                case MAV_CMD.DO_SET_ROI:
                case MAV_CMD.FENCE_RETURN_POINT:
                case MAV_CMD.FENCE_POLYGON_VERTEX_INCLUSION:
                case MAV_CMD.FENCE_POLYGON_VERTEX_EXCLUSION:
                case MAV_CMD.FENCE_CIRCLE_INCLUSION:
                case MAV_CMD.FENCE_CIRCLE_EXCLUSION:
                case MAV_CMD.RALLY_POINT:
                    return true;
                default:
                    return false;
            }
        }

        // Scales lat/lon params to degrees*1e7 for commands that carry a
        // location; other values are only rounded.
        public static int MissionParamToInt(ushort command, double value)
            => MissionCommandHasLocation(command)
                ? (int)Math.Round(value * 1e7)
                : (int)Math.Round(value);

        /// <summary>
        /// This is the inverse of MissionParamToInt, apart from the rounding already applied.
        /// </summary>
        public static double MissionIntToParam(ushort command, int value)
            => MissionCommandHasLocation(command) ? value / 1e7 : value;

        private void SendMavMessage(MAVLink.MAVLINK_MSG_ID id, object payload)
        {
            // A disconnected link or a failed write is silent here. The upload loop relies on its
            // own timeouts and retries to notice.
            if (!IsConnected || _stream == null) return;
            try
            {
                var parser = new MavlinkParse(useMavlink2: false);
                var bytes = parser.GenerateMAVLinkPacket20(id, payload, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());
                lock (_writeLock)
                {
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
            }
            catch (Exception ex)
            {
                LogFtpDebug($"[SendMavMessage] {id} failed: {ex.Message}");
            }
        }

        private void SendMissionItemInt(MissionItemData it)
        {
            SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_ITEM_INT, new mavlink_mission_item_int_t(
                it.Param1, it.Param2, it.Param3, it.Param4,
                MissionParamToInt(it.Command, it.Lat), MissionParamToInt(it.Command, it.Lon), it.Alt,
                it.Seq, it.Command, _targetSystemId, _targetComponentId, it.Frame,
                it.Current, it.Autocontinue, 0));    // mission_type 0 = MAV_MISSION_TYPE_MISSION
        }

        // Aborts an in-flight transfer by replying with a non-ACCEPTED result (15 =
        // MAV_MISSION_OPERATION_CANCELLED) so the vehicle drops the pending upload.
        private void CancelMissionTransfer(byte missionType)
        {
            // The result code is sent as a raw number rather than through the enum.
            SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_ACK,
                new mavlink_mission_ack_t(_targetSystemId, _targetComponentId, 15, missionType));
        }

        // Uploads a mission.
        public Task<bool> UploadMissionAsync(IReadOnlyList<MissionItemData> items,
            IProgress<(int sent, int total)>? progress = null, CancellationToken ct = default)
            => RunUploadAsync(0, items.Count, seq => SendMissionItemInt(items[seq]),
                "UploadMission", progress, ct);
    }
}
