/*
 * Turns each decoded MAVLink message into service state and events. HandlePacket first runs target
 * discovery on heartbeats: it decides whether the sending sysid/compid becomes the target
 * autopilot, keeps the liveness timestamps that decision reads, and sends the stream and
 * autopilot-version requests once per target. It then dispatches on msgid. Most telemetry branches
 * drop packets not from the target, copy fields into _telemetry under _telemetryLock and raise
 * TelemetryReceived with a Snapshot taken after the lock is released. FTP replies either fill the
 * burst buffer and drive follow-up reads, or complete the waiter of the command in flight, with
 * FTP state guarded by _ftpLock. Replayed packets skip the target checks, but while a live link is
 * connected they stay out of discovery and out of parameter and FTP handling.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using MAVLink;
using GcsX.Models;

namespace GcsX.Services
{
    public partial class MavLinkService
    {
        /// <summary>
        /// Called once per decoded packet. Discovery and dispatch are two separate passes over the
        /// same packet, so a HEARTBEAT goes through both: a heartbeat that just latched a new
        /// target is also applied as that target's telemetry further down. Dispatch branches return
        /// early instead of falling through, and each msgid matches exactly one branch of the
        /// chain.
        /// </summary>
        private void HandlePacket(MAVLink.MAVLinkMessage packet)
        {
            // Packets from component 68, and every RADIO_STATUS packet, are kept out of target
            // discovery. They can neither latch a target nor refresh its heartbeat time.
            // RADIO_STATUS is still applied to telemetry further down.
            bool isOsd = packet.compid == 68 || packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.RADIO_STATUS;
            bool isReplayed = IsReplayedPacket;

            // While a live link is connected, replayed packets take no part in target
            // discovery or adoption.
            if (!isOsd && !(isReplayed && IsConnected))
            {
                // Sysids 255 and 0 never take part in discovery or liveness tracking, whatever
                // message they carry.
                if (packet.sysid != 255 && packet.sysid != 0)
                {
                    // Any live message from the current target refreshes the watchdog time here,
                    // not only its heartbeat.
                    if (!isReplayed && IsFromTargetAutopilot(packet.sysid, packet.compid))
                    {
                        _lastHeartbeatTime = DateTime.UtcNow;
                    }

                    // Keep is the default, so only a HEARTBEAT can change the target.
                    var decision = MavLinkService.TargetLatchDecision.Keep;
                    if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.HEARTBEAT)
                    {
                        var hb = (mavlink_heartbeat_t)packet.data;
                        // The current target counts as alive only once one has been detected. A
                        // replayed heartbeat uses a plain 5 second window on the last live
                        // heartbeat: for example, 3.2 s ago is alive and 6 s ago is not. A live
                        // heartbeat uses TargetCountsAsAlive, which also receives the time another
                        // vehicle last spoke.
                        bool targetAlive = _hasDetectedFC && (isReplayed
                            ? (DateTime.UtcNow - _lastHeartbeatTime).TotalSeconds < 5d
                            : TargetCountsAsAlive(DateTime.UtcNow, _lastHeartbeatTime, _lastOtherVehicleHeartbeatTime));

                        // The decision weighs the current target, its liveness, and the sender's
                        // ids, vehicle type and autopilot. Keep leaves the target unchanged. Any
                        // other value adopts this sender in the block below.
                        decision = DecideTargetLatch(_hasDetectedFC, _targetSystemId, _targetComponentId, targetAlive, packet.sysid, packet.compid, hb.type, hb.autopilot);

                        // Track when an actual autopilot-class vehicle talks on some other
                        // sysid/compid, accepted or not.
                        if (!isReplayed && _hasDetectedFC && (packet.sysid != _targetSystemId || packet.compid != _targetComponentId) &&
                            IsVehicleHeartbeat(hb.type, hb.autopilot))
                        {
                            // This timestamp feeds TargetCountsAsAlive on later live heartbeats.
                            // It is set only when the sender differs from the target and
                            // IsVehicleHeartbeat accepts its type and autopilot.
                            _lastOtherVehicleHeartbeatTime = DateTime.UtcNow;
                        }
                    }

                    if (decision != MavLinkService.TargetLatchDecision.Keep)
                    {
                        // Capabilities are reset only for a Latch that changes the sysid while a
                        // target already exists. A first detection, or a new compid on the same
                        // sysid, leaves _streamsRequested and the FTP capability flags as they
                        // were.
                        if (decision == MavLinkService.TargetLatchDecision.Latch && _hasDetectedFC && packet.sysid != _targetSystemId)
                        {
                            // A different vehicle took over the target: re-discover its
                            // capabilities (streams, FTP).
                            _streamsRequested = false;
                            _ftpCapabilityKnown = false;
                            // FTP is assumed supported again until an AUTOPILOT_VERSION reply from
                            // the target sets _ftpSupported and _ftpCapabilityKnown from its
                            // capability bits.
                            _ftpSupported = true;
                        }

                        // Every non-Keep decision writes the sender's ids as the target, even when
                        // they equal the current ones.
                        _hasDetectedFC = true;
                        _targetSystemId = packet.sysid;
                        _targetComponentId = packet.compid;
                        if (!isReplayed)
                        {
                            // A replayed heartbeat may latch a target but never moves the watchdog
                            // time.
                            _lastHeartbeatTime = DateTime.UtcNow;
                        }

                        // Reset FTP probe state for the new vehicle.
                        _ftpParamProbeUnsupported = false;
                        _ftpFallbackAnnouncer.Reset();
                        _ftpInitFailed = false;
                        // Raised on every non-Keep decision, so subscribers can receive the same
                        // sysid and compid more than once.
                        MavlinkSystemDetected?.Invoke(packet.sysid, packet.compid);
                    }

                    // Stream and version requests go out once per target, because
                    // _streamsRequested stays true until a Latch onto a different sysid clears it.
                    // Replayed packets never trigger them.
                    if (!isReplayed && _hasDetectedFC && !_streamsRequested)
                    {
                        _streamsRequested = true;
                        RequestDataStreams();
                        RequestAutopilotVersion();
                    }
                }
            }

            // Replayed parameter and FTP replies must not reach a live link's own requests.
            if (isReplayed && IsConnected)
            {
                // Only these two message ids are dropped here. Replayed telemetry still updates
                // _telemetry alongside the live link.
                if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.PARAM_VALUE ||
                    packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.FILE_TRANSFER_PROTOCOL)
                {
                    return;
                }
            }

            // Replayed packets count as coming from the target, so every branch below that is
            // gated on this flag accepts them whatever their sysid.
            bool fromTargetAutopilot = isReplayed || IsFromTargetAutopilot(packet.sysid, packet.compid);

            if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.PARAM_VALUE)
            {
                // Gate data from the wrong aircraft.
                if (!fromTargetAutopilot)
                {
                    return;
                }

                var param = (mavlink_param_value_t)packet.data;
                // Length of the C-string within param_id — stop at the NUL terminator
                int nameLength = 0;
                // param_id is scanned for the first zero byte. A name that fills the whole array
                // has no terminator, and the loop then stops at the array length. For example,
                // bytes 'A','B',0 give length 2 and the name "AB".
                while (nameLength < param.param_id.Length && param.param_id[nameLength] != 0)
                {
                    nameLength++;
                }
                string name = System.Text.Encoding.ASCII.GetString(param.param_id, 0, nameLength);
                LogFtpDebug($"[HandlePacket] PARAM_VALUE IN - Name: '{name}', Value: {param.param_value}, Index: {param.param_index}, Total: {param.param_count}");
                // No ordering or duplicate check happens here. Each PARAM_VALUE from the target
                // raises the event once, with the raw float value, index and count.
                ParameterReceived?.Invoke(name, param.param_value, param.param_index, param.param_count);
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.STATUSTEXT)
            {
                var text = (mavlink_statustext_t)packet.data;
                // Length of the text up to the NUL terminator
                int textLength = 0;
                // Same NUL scan as for parameter names; text that fills the whole array is taken
                // in full.
                while (textLength < text.text.Length && text.text[textLength] != 0)
                {
                    textLength++;
                }
                string textMessage = System.Text.Encoding.ASCII.GetString(text.text, 0, textLength);
                // Raised for every sender, replayed or live. Only the MAVFTP check below is
                // limited to the target.
                StatusTextReceived?.Invoke(textMessage);

                // An autopilot that cannot start MAVFTP says so here: end the wait on
                // the frame in flight instead of letting every attempt time out.
                if (IsFromTargetAutopilot(packet.sysid, packet.compid) && textMessage.IndexOf("failed to initialize MAVFTP", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Logged only on the first report; repeated reports still cancel the waiters.
                    if (!_ftpInitFailed)
                    {
                        LogFtpDebug("[HandlePacket] STATUSTEXT: autopilot reported 'failed to initialize MAVFTP' — ending the wait on the frame in flight (retryable; the probe decides whether to fall back).");
                    }

                    // Set before cancelling, so a further frame still in flight can
                    // tell the failure is retryable.
                    _ftpInitFailed = true;
                    lock (_ftpLock)
                    {
                        // Both waiters are cancelled under _ftpLock, the same lock the FTP reply
                        // path holds when it completes them. TrySetCanceled does nothing on a
                        // waiter that has already finished, and ?. skips a waiter that is null.
                        _ftpResponseTcs?.TrySetCanceled();
                        _ftpBurstTcs?.TrySetCanceled();
                    }
                }
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.AUTOPILOT_VERSION)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }

                var ver = (mavlink_autopilot_version_t)packet.data;
                // Tests the FTP bit of the 64-bit capability mask; for example, capabilities 0
                // yields false.
                bool ftp = (ver.capabilities & (ulong)MAVLink.MAV_PROTOCOL_CAPABILITY.FTP) != 0;
                _ftpSupported = ftp;
                _ftpCapabilityKnown = true;
                // FormatGitHash may return null, which the log shows as "(none)".
                CurrentFirmwareGitHash = FormatGitHash(ver.flight_custom_version);
                LogFtpDebug($"[HandlePacket] AUTOPILOT_VERSION IN - capabilities=0x{ver.capabilities:X}, FTP supported={ftp}, fw_hash={CurrentFirmwareGitHash ?? "(none)"}");
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.ADSB_VEHICLE)
            {
                // The ADSB and gimbal messages are not checked against fromTargetAutopilot in this
                // method.
                HandleAdsbVehicle(packet);
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.MOUNT_ORIENTATION)
            {
                HandleMountOrientation(packet);
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.GIMBAL_DEVICE_ATTITUDE_STATUS)
            {
                HandleGimbalDeviceAttitudeStatus(packet);
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.GIMBAL_MANAGER_INFORMATION)
            {
                HandleGimbalManagerInformation(packet);
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.GIMBAL_MANAGER_STATUS)
            {
                HandleGimbalManagerStatus(packet);
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.COMPASSMOT_STATUS)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                HandleCompassMotStatus(packet);
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.ATTITUDE)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var att = (mavlink_attitude_t)packet.data;
                // Reboot detection uses only live attitude from the target's exact sysid and
                // compid, since fromTargetAutopilot is also true for every replay.
                if (!isReplayed && IsFromTargetAutopilot(packet.sysid, packet.compid))
                {
                    CheckForVehicleReboot(att.time_boot_ms);
                }
                lock (_telemetryLock)
                {
                    // Radians to degrees; roll and pitch keep their sign and range.
                    _telemetry.RollDeg = att.roll * 180.0 / Math.PI;
                    _telemetry.PitchDeg = att.pitch * 180.0 / Math.PI;
                    double rawYaw = att.yaw * 180.0 / Math.PI;
                    // In C#, % keeps the sign of the dividend, so the value is shifted by 360 and
                    // reduced again. For example, a yaw of -0.5 rad is -28.65°: -28.65 % 360 =
                    // -28.65, +360 = 331.35, and 331.35 % 360 = 331.35. A yaw of 370° becomes 10°.
                    _telemetry.YawDeg = (rawYaw % 360 + 360) % 360; // Normalize 0-360
                }
                // Each telemetry branch raises the event with a full snapshot, not just the
                // changed fields. The snapshot is taken after the lock is released.
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.VFR_HUD)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var hud = (mavlink_vfr_hud_t)packet.data;
                lock (_telemetryLock)
                {
                    _telemetry.Airspeed = hud.airspeed;
                    _telemetry.Groundspeed = hud.groundspeed;
                    _telemetry.ClimbRate = hud.climb;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.EKF_STATUS_REPORT)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var ekf = (mavlink_ekf_status_report_t)packet.data;
                lock (_telemetryLock)
                {
                    // The Has* flags mark which groups have arrived at least once. Nothing in this
                    // method clears them.
                    _telemetry.HasEkfStatus = true;
                    _telemetry.EkfVelocityVariance = ekf.velocity_variance;
                    _telemetry.EkfPosHorizVariance = ekf.pos_horiz_variance;
                    _telemetry.EkfPosVertVariance = ekf.pos_vert_variance;
                    _telemetry.EkfCompassVariance = ekf.compass_variance;
                    _telemetry.EkfTerrainAltVariance = ekf.terrain_alt_variance;
                    _telemetry.EkfFlags = ekf.flags;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.VIBRATION)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var vib = (mavlink_vibration_t)packet.data;
                lock (_telemetryLock)
                {
                    _telemetry.HasVibration = true;
                    _telemetry.VibrationX = vib.vibration_x;
                    _telemetry.VibrationY = vib.vibration_y;
                    _telemetry.VibrationZ = vib.vibration_z;
                    _telemetry.Clipping0 = vib.clipping_0;
                    _telemetry.Clipping1 = vib.clipping_1;
                    _telemetry.Clipping2 = vib.clipping_2;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.SYS_STATUS)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var sys = (mavlink_sys_status_t)packet.data;
                lock (_telemetryLock)
                {
                    // voltage_battery is in millivolts, so 12600 becomes 12.6 V. The value 65535
                    // leaves the previous voltage in place.
                    if (sys.voltage_battery != 65535)
                    {
                        _telemetry.Voltage = sys.voltage_battery / 1000.0;
                    }
                    // current_battery is in centiamps: 1250 becomes 12.5 A, and any negative value
                    // becomes 0.0.
                    _telemetry.Current = sys.current_battery >= 0 ? sys.current_battery / 100.0 : 0.0;
                    // Written without a check, negative values included. BATTERY_STATUS below
                    // overwrites it only with non-negative values.
                    _telemetry.BatteryRemainingPct = sys.battery_remaining;
                    _telemetry.HasSysStatus = true;
                    _telemetry.SensorsPresent = sys.onboard_control_sensors_present;
                    _telemetry.SensorsEnabled = sys.onboard_control_sensors_enabled;
                    _telemetry.SensorsHealth = sys.onboard_control_sensors_health;
                    // load is in tenths of a percent and drop_rate_comm in hundredths: 523 becomes
                    // 52.3 % and 150 becomes 1.5 %.
                    _telemetry.SystemLoadPct = sys.load / 10.0d;
                    _telemetry.DropRateCommPct = sys.drop_rate_comm / 100.0d;
                    _telemetry.ErrorsComm = sys.errors_comm;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.RADIO_STATUS)
            {
                // Deliberately not gated on the target autopilot.
                var rs = (mavlink_radio_status_t)packet.data;
                // RADIO_STATUS from any sender, replayed or live, overwrites the same radio
                // fields, so when several senders report, the last packet wins.
                lock (_telemetryLock)
                {
                    _telemetry.HasRadioStatus = true;
                    _telemetry.RadioRssi = rs.rssi;
                    _telemetry.RadioRemRssi = rs.remrssi;
                    _telemetry.RadioNoise = rs.noise;
                    _telemetry.RadioRemNoise = rs.remnoise;
                    _telemetry.RadioTxBuf = rs.txbuf;
                    _telemetry.RadioRxErrors = rs.rxerrors;
                    _telemetry.RadioFixed = rs.@fixed;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.GLOBAL_POSITION_INT)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var gpos = (mavlink_global_position_int_t)packet.data;
                lock (_telemetryLock)
                {
                    // relative_alt is in millimetres and lat/lon in degrees times 1e7: 12345
                    // becomes 12.345 m and 473977420 becomes 47.397742°.
                    _telemetry.AltitudeM = gpos.relative_alt / 1000.0;
                    _telemetry.Latitude = gpos.lat / 1e7;
                    _telemetry.Longitude = gpos.lon / 1e7;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.GPS_RAW_INT)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var gps = (mavlink_gps_raw_int_t)packet.data;
                lock (_telemetryLock)
                {
                    // Only the first GPS sets a Has flag; the GPS2 branch writes its fields
                    // without one.
                    _telemetry.HasGpsRaw = true;
                    _telemetry.Gps1FixType = gps.fix_type;
                    _telemetry.Gps1Satellites = gps.satellites_visible;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.GPS2_RAW)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var gps2 = (mavlink_gps2_raw_t)packet.data;
                lock (_telemetryLock)
                {
                    _telemetry.Gps2FixType = gps2.fix_type;
                    _telemetry.Gps2Satellites = gps2.satellites_visible;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.RC_CHANNELS)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var rc = (mavlink_rc_channels_t)packet.data;
                lock (_telemetryLock)
                {
                    // All sixteen channels are copied as raw values, so RcChannels must hold at
                    // least 16 elements.
                    _telemetry.RcChannels[0] = rc.chan1_raw;
                    _telemetry.RcChannels[1] = rc.chan2_raw;
                    _telemetry.RcChannels[2] = rc.chan3_raw;
                    _telemetry.RcChannels[3] = rc.chan4_raw;
                    _telemetry.RcChannels[4] = rc.chan5_raw;
                    _telemetry.RcChannels[5] = rc.chan6_raw;
                    _telemetry.RcChannels[6] = rc.chan7_raw;
                    _telemetry.RcChannels[7] = rc.chan8_raw;
                    _telemetry.RcChannels[8] = rc.chan9_raw;
                    _telemetry.RcChannels[9] = rc.chan10_raw;
                    _telemetry.RcChannels[10] = rc.chan11_raw;
                    _telemetry.RcChannels[11] = rc.chan12_raw;
                    _telemetry.RcChannels[12] = rc.chan13_raw;
                    _telemetry.RcChannels[13] = rc.chan14_raw;
                    _telemetry.RcChannels[14] = rc.chan15_raw;
                    _telemetry.RcChannels[15] = rc.chan16_raw;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.SERVO_OUTPUT_RAW)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var servo = (mavlink_servo_output_raw_t)packet.data;
                lock (_telemetryLock)
                {
                    // Same as the RC branch: sixteen raw outputs, so ServoOutputs must hold at
                    // least 16 elements.
                    _telemetry.ServoOutputs[0] = servo.servo1_raw;
                    _telemetry.ServoOutputs[1] = servo.servo2_raw;
                    _telemetry.ServoOutputs[2] = servo.servo3_raw;
                    _telemetry.ServoOutputs[3] = servo.servo4_raw;
                    _telemetry.ServoOutputs[4] = servo.servo5_raw;
                    _telemetry.ServoOutputs[5] = servo.servo6_raw;
                    _telemetry.ServoOutputs[6] = servo.servo7_raw;
                    _telemetry.ServoOutputs[7] = servo.servo8_raw;
                    _telemetry.ServoOutputs[8] = servo.servo9_raw;
                    _telemetry.ServoOutputs[9] = servo.servo10_raw;
                    _telemetry.ServoOutputs[10] = servo.servo11_raw;
                    _telemetry.ServoOutputs[11] = servo.servo12_raw;
                    _telemetry.ServoOutputs[12] = servo.servo13_raw;
                    _telemetry.ServoOutputs[13] = servo.servo14_raw;
                    _telemetry.ServoOutputs[14] = servo.servo15_raw;
                    _telemetry.ServoOutputs[15] = servo.servo16_raw;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.MISSION_CURRENT)
            {
                if (!fromTargetAutopilot)
                {
                    return;
                }
                var mc = (mavlink_mission_current_t)packet.data;
                lock (_telemetryLock)
                {
                    // Only the current mission sequence is kept; other MISSION_CURRENT fields are
                    // ignored.
                    _telemetry.MissionCurrentSeq = mc.seq;
                }
                TelemetryReceived?.Invoke(Snapshot());
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.HEARTBEAT)
            {
                var hb = (mavlink_heartbeat_t)packet.data;
                // Live heartbeats must match both sysid and compid of the target. Heartbeats from
                // other components of the same vehicle update nothing here.
                if (isReplayed || (packet.sysid == _targetSystemId && packet.compid == _targetComponentId))
                {
                    if (!isReplayed)
                    {
                        // Only the target autopilot's own heartbeat refreshes the watchdog.
                        _lastHeartbeatTime = DateTime.UtcNow;
                    }
                    // _vehicleType is written outside _telemetryLock, before the locked block.
                    _vehicleType = hb.type;
                    lock (_telemetryLock)
                    {
                        // The flight-mode text depends on both custom_mode and vehicle type. Armed
                        // is the SAFETY_ARMED bit of base_mode.
                        _telemetry.FlightMode = GetFlightModeString(hb.custom_mode, hb.type);
                        _telemetry.Armed = (hb.base_mode & (byte)MAV_MODE_FLAG.SAFETY_ARMED) != 0;
                        _telemetry.SystemStatus = hb.system_status;
                    }
                    TelemetryReceived?.Invoke(Snapshot());
                }
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.BATTERY_STATUS)
            {
                var bat = (mavlink_battery_status_t)packet.data;
                // Battery packets are matched on sysid only, unlike HEARTBEAT, so any component of
                // the target system can update the battery values.
                if (isReplayed || packet.sysid == _targetSystemId)
                {
                    // Cell voltages are summed in millivolts into a ulong. For example, cells 4200
                    // and 4150 followed by 65535 entries give 8350 mV, which becomes 8.35 V.
                    ulong totalMillivolts = 0;
                    bool hasValidVoltage = false;

                    if (bat.voltages != null)
                    {
                        for (int i = 0; i < bat.voltages.Length; i++)
                        {
                            // Base cells equal to 65535 are skipped. A base cell of 0 is still
                            // added and counts as a valid voltage.
                            if (bat.voltages[i] != 65535)
                            {
                                totalMillivolts += bat.voltages[i];
                                hasValidVoltage = true;
                            }
                        }
                    }

                    if (bat.voltages_ext != null)
                    {
                        for (int i = 0; i < bat.voltages_ext.Length; i++)
                        {
                            // Extension cells skip both 65535 and 0.
                            if (bat.voltages_ext[i] != 65535 && bat.voltages_ext[i] != 0)
                            {
                                totalMillivolts += bat.voltages_ext[i];
                                hasValidVoltage = true;
                            }
                        }
                    }

                    var totalVolts = totalMillivolts / 1000.0;

                    lock (_telemetryLock)
                    {
                        if (hasValidVoltage)
                        {
                            // Only battery ids 0 and 1 set voltage and current. Id 0 shares
                            // Voltage and Current with SYS_STATUS, so whichever packet arrives
                            // later wins.
                            if (bat.id == 0)
                            {
                                _telemetry.Voltage = totalVolts;
                                // Same centiamp scaling as SYS_STATUS: negative values become 0.0.
                                _telemetry.Current = bat.current_battery >= 0 ? bat.current_battery / 100.0 : 0.0;
                            }
                            else if (bat.id == 1)
                            {
                                _telemetry.Voltage2 = totalVolts;
                                _telemetry.Current2 = bat.current_battery >= 0 ? bat.current_battery / 100.0 : 0.0;
                            }
                        }

                        // The extra fields for id 0 are written even when no cell voltage was
                        // valid.
                        if (bat.id == 0)
                        {
                            _telemetry.HasBatteryStatus = true;
                            _telemetry.BatteryConsumedMah = bat.current_consumed;
                            _telemetry.BatteryTimeRemainingSec = bat.time_remaining;
                            // temperature is in centidegrees, so 2550 becomes 25.5 °C. The value
                            // 32767 becomes NaN.
                            _telemetry.BatteryTemperatureC = bat.temperature == 32767 ? double.NaN : bat.temperature / 100.0;
                            // A negative value means the firmware has no estimate; the
                            // SYS_STATUS one stays in place then.
                            if (bat.battery_remaining >= 0)
                            {
                                _telemetry.BatteryRemainingPct = bat.battery_remaining;
                            }
                        }
                    }
                    // A packet with no valid voltage and an id other than 0 changed nothing, so no
                    // event is raised.
                    if (hasValidVoltage || bat.id == 0)
                    {
                        TelemetryReceived?.Invoke(Snapshot());
                    }
                }
            }
            else if (packet.msgid == (uint)MAVLink.MAVLINK_MSG_ID.FILE_TRANSFER_PROTOCOL)
            {
                var ftpMsg = (mavlink_file_transfer_protocol_t)packet.data;
                // Only live packets are checked against the target.
                if (!isReplayed && !IsReplyFromTarget(packet, ftpMsg.target_system, ftpMsg.target_component))
                {
                    return;
                }
                // Payloads shorter than FtpDataOffset are ignored without any effect on FTP state.
                if (ftpMsg.payload != null && ftpMsg.payload.Length >= FtpDataOffset)
                {
                    // Header bytes as read here: 0-1 sequence, 2 session, 3 opcode, 4 data size, 5
                    // requested opcode, 6 burst-complete flag, and 8-11 offset. Data starts at
                    // FtpDataOffset.
                    ushort seqNum = BitConverter.ToUInt16(ftpMsg.payload, 0);
                    byte session = ftpMsg.payload[2];
                    byte opcode = ftpMsg.payload[3];
                    byte size = ftpMsg.payload[4];
                    byte reqOpcode = ftpMsg.payload[5];
                    byte burstComp = ftpMsg.payload[6];
                    uint offset = BitConverter.ToUInt32(ftpMsg.payload, 8);
                    // Up to 30 data bytes, as hex, used only for the log line.
                    string hexData = BitConverter.ToString(ftpMsg.payload, FtpDataOffset, Math.Min(ftpMsg.payload.Length - FtpDataOffset, 30)).Replace("-", "");

                    // ACKs to read requests are not logged; every other FTP reply is.
                    if (!(opcode == FtpOpCode.ACK && (reqOpcode == (byte)FTPOP.BurstReadFile || reqOpcode == (byte)FTPOP.ReadFile)))
                    {
                        LogFtpDebug($"[HandlePacket] FTP IN - SysId: {packet.sysid}, CompId: {packet.compid}, Seq: {seqNum}, Session: {session}, Opcode: {opcode}, Size: {size}, ReqOp: {reqOpcode}, BurstComp: {burstComp}, Offset: {offset}, Data(Hex, first 30B): {hexData}");
                    }

                    byte reqOp = ftpMsg.payload[5];
                    // The session check covers only burst traffic: BurstReadFile replies, and
                    // ReadFile replies while a burst buffer exists. All other replies are matched
                    // by sequence number in the final branch.
                    if (reqOp == (byte)FTPOP.BurstReadFile || (reqOp == (byte)FTPOP.ReadFile && _ftpBurstBuffer != null))
                    {
                        byte currentSession;
                        lock (_ftpLock)
                        {
                            currentSession = _ftpSession;
                        }
                        if (session != currentSession)
                        {
                            LogFtpDebug($"[HandlePacket] FTP IN ignored - session {session} is not the open session {currentSession}");
                            // Foreign/late reply to another session: dropped outright.
                            return;
                        }
                    }

                    if (reqOp == (byte)FTPOP.BurstReadFile)
                    {
                        lock (_ftpLock)
                        {
                            // The next sequence number follows the reply's own, wrapping from
                            // 65535 to 0.
                            _ftpSeqNumber = (ushort)((seqNum + 1u) % 65536u);
                        }

                        if (opcode == FtpOpCode.ACK)
                        {
                            byte dataSize = ftpMsg.payload[4];
                            uint dataOffset = BitConverter.ToUInt32(ftpMsg.payload, 8);
                            lock (_ftpLock)
                            {
                                // Clamp before copying: dataSize is a raw trailer byte, so blindly
                                // trusting it can overrun the truncated final burst packet.
                                if (dataSize > 0 && IsFtpDataSizeInRange(dataSize, ftpMsg.payload) && EnsureBurstCapacity(dataOffset + dataSize))
                                {
                                    // Data is written at the offset the reply carries, so packets
                                    // arriving out of order fill the buffer in place.
                                    Array.Copy(ftpMsg.payload, FtpDataOffset, _ftpBurstBuffer, dataOffset, dataSize);
                                    // Count only bytes not already received.
                                    _ftpBurstBytesReceived += (int)_ftpBurstRanges.Add(dataOffset, dataSize);
                                    // Also refreshed when an error triggers a retry further down.
                                    _lastBurstPacketTime = DateTime.UtcNow;

                                    // A short segment marks the end of the file.
                                    if (dataSize < _ftpBurstBlockSize)
                                    {
                                        uint segEnd = dataOffset + dataSize;
                                        if (segEnd < _ftpBurstKnownEnd) _ftpBurstKnownEnd = segEnd;
                                    }

                                    if (BurstIsComplete())
                                    {
                                        _ftpBurstTcs?.TrySetResult(true);
                                    }
                                    else
                                    {
                                        // Once the server marks its burst complete, ask for
                                        // the next missing range.
                                        if (burstComp == 1)
                                        {
                                            // uint.MaxValue from NextMissingBurstOffset means no
                                            // range is missing, so the transfer completes.
                                            uint nextOff = NextMissingBurstOffset();
                                            if (nextOff == uint.MaxValue)
                                            {
                                                _ftpBurstTcs?.TrySetResult(true);
                                            }
                                            else
                                            {
                                                // The request is sent while _ftpLock is still held.
                                                SendNextBurstRequest(nextOff);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (opcode == 129)
                        {
                            byte errCode = ftpMsg.payload[FtpDataOffset];
                            lock (_ftpLock)
                            {
                                _ftpBurstLastNak = errCode;
                            }
                            // Errors 6 and 2 are treated as running past the data and lead to a
                            // resume or an end. Any other code completes the waiter at once.
                            if (errCode == 6 || errCode == 2)
                            {
                                lock (_ftpLock)
                                {
                                    // Without a burst buffer there is nothing to resume, so the
                                    // waiter is completed.
                                    if (_ftpBurstBuffer == null)
                                    {
                                        _ftpBurstTcs?.TrySetResult(true);
                                    }
                                    else
                                    {
                                        // Each offset gets one retry. The first error with lowest
                                        // missing offset X stores X and sends a ReadFile from X.
                                        // If a later burst error finds X still lowest, X becomes
                                        // the known end. For example, with 8000 missing twice, the
                                        // known end becomes 8000 if it was higher.
                                        uint lowestMissingOff = NextMissingBurstOffset();
                                        if (lowestMissingOff == uint.MaxValue)
                                        {
                                            _ftpBurstTcs?.TrySetResult(true);
                                        }
                                        else if (lowestMissingOff == _ftpBurstEofRetryOffset)
                                        {
                                            // The retry ended at the same spot again: treat it
                                            // as the file's actual end.
                                            if (lowestMissingOff < _ftpBurstKnownEnd)
                                            {
                                                _ftpBurstKnownEnd = lowestMissingOff;
                                            }
                                            _ftpBurstTcs?.TrySetResult(true);
                                        }
                                        else
                                        {
                                            // Retry once from the lowest missing offset.
                                            _ftpBurstEofRetryOffset = lowestMissingOff;
                                            _lastBurstPacketTime = DateTime.UtcNow;
                                            SendReadFileRequest(lowestMissingOff);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                lock (_ftpLock)
                                {
                                    // Other error codes also complete the waiter with true; the
                                    // code stays readable in _ftpBurstLastNak.
                                    _ftpBurstTcs?.TrySetResult(true);
                                }
                            }
                        }
                    }
                    else if (reqOp == (byte)FTPOP.ReadFile && _ftpBurstBuffer != null)
                    {
                        // Reads that fill the holes left in the burst buffer
                        lock (_ftpLock)
                        {
                            // Same wrap as the burst branch: 65535 is followed by 0.
                            _ftpSeqNumber = (ushort)((seqNum + 1u) % 65536u);
                        }

                        if (opcode == FtpOpCode.ACK)
                        {
                            byte dataSize = ftpMsg.payload[4];
                            uint dataOffset = BitConverter.ToUInt32(ftpMsg.payload, 8);
                            lock (_ftpLock)
                            {
                                if (dataSize > 0 && IsFtpDataSizeInRange(dataSize, ftpMsg.payload) && EnsureBurstCapacity(dataOffset + dataSize))
                                {
                                    Array.Copy(ftpMsg.payload, FtpDataOffset, _ftpBurstBuffer, dataOffset, dataSize);
                                    _ftpBurstBytesReceived += (int)_ftpBurstRanges.Add(dataOffset, dataSize);
                                    _lastBurstPacketTime = DateTime.UtcNow;

                                    if (dataSize < _ftpBurstBlockSize)
                                    {
                                        uint segEnd = dataOffset + dataSize;
                                        if (segEnd < _ftpBurstKnownEnd) _ftpBurstKnownEnd = segEnd;
                                    }

                                    if (BurstIsComplete())
                                    {
                                        _ftpBurstTcs?.TrySetResult(true);
                                    }
                                    else
                                    {
                                        // Holes are filled one at a time: each ReadFile ACK asks
                                        // for the next missing offset until none remains.
                                        uint nextOff = NextMissingBurstOffset();
                                        if (nextOff != uint.MaxValue)
                                        {
                                            SendReadFileRequest(nextOff);
                                        }
                                        else
                                        {
                                            _ftpBurstTcs?.TrySetResult(true);
                                        }
                                    }
                                }
                            }
                        }
                        else if (opcode == 129)
                        {
                            byte errCode = ftpMsg.payload[FtpDataOffset];
                            lock (_ftpLock)
                            {
                                _ftpBurstLastNak = errCode;
                            }
                            // Same two codes as in the burst branch, but here the refused offset
                            // itself ends the file, with no retry.
                            if (errCode == 6 || errCode == 2)
                            {
                                lock (_ftpLock)
                                {
                                    // The refused offset is the end of the file.
                                    uint nakOffset = BitConverter.ToUInt32(ftpMsg.payload, 8);
                                    // For example, a ReadFile refused at offset 8000 while the
                                    // known end is 10000 sets the known end to 8000, and the
                                    // transfer completes.
                                    if (nakOffset < _ftpBurstKnownEnd)
                                    {
                                        _ftpBurstKnownEnd = nakOffset;
                                    }
                                    _ftpBurstTcs?.TrySetResult(true);
                                }
                            }
                            else
                            {
                                // Any other error code ends the hole-filling with true; the code
                                // is kept in _ftpBurstLastNak.
                                lock (_ftpLock)
                                {
                                    _ftpBurstTcs?.TrySetResult(true);
                                }
                            }
                        }
                    }
                    else
                    {
                        // This branch also receives ReadFile replies when no burst buffer exists.
                        lock (_ftpLock)
                        {
                            // Only the reply to the command in flight completes the waiter;
                            // late or duplicate replies are ignored.
                            ushort expectedReplySeq = (ushort)((_ftpSeqNumber + 1) % 65536);
                            // A reply must carry _ftpSeqNumber + 1: 41 expects 42, and 65535
                            // expects 0. The whole message goes to the waiter, and a waiter that
                            // has already completed ignores further replies.
                            if (_ftpResponseTcs != null && !_ftpResponseTcs.Task.IsCompleted && seqNum == expectedReplySeq)
                            {
                                _ftpResponseTcs.TrySetResult(ftpMsg);
                            }
                        }
                    }
                }
            }
        }
    }
}
