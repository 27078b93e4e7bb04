using System;
using System.Threading.Tasks;
using GcsX.Utils;
using static GcsX.Utils.GimbalControl;

namespace GcsX.Services
{
    /// <summary>
    /// Owns the telemetry link to the flight stack: gimbal and RC override
    /// commands, gimbal attitude/status handling, replay injection and the
    /// rules for latching onto the target vehicle.
    /// </summary>
    public partial class MavLinkService
    {
        /// <summary>
        /// Only the mode goes into param1; the other params are zero.
        /// </summary>
        public Task<MAVLink.MAV_RESULT?> SetMountModeAsync(MAVLink.MAV_MOUNT_MODE mode)
            => SendCommandLongAckAsync(
                (ushort)MAVLink.MAV_CMD.DO_MOUNT_CONFIGURE,
                (byte)mode, 0, 0, 0, 0, 0, 0,
                MissionItemTimeoutMs, 3);

        // -2 asks the gimbal manager to put this GCS in primary control.
        public Task<MAVLink.MAV_RESULT?> TakeGimbalManagerControlAsync(byte deviceId)
            => SendCommandLongAckAsync(
                (ushort)MAVLink.MAV_CMD.DO_GIMBAL_MANAGER_CONFIGURE,
                -2f, -2f, -1f, -1f, 0f, 0f, deviceId,
                MissionItemTimeoutMs, 3);

        // -3 releases control held by this GCS.
        public Task<MAVLink.MAV_RESULT?> ReleaseGimbalManagerControlAsync(byte deviceId)
            => SendCommandLongAckAsync(
                (ushort)MAVLink.MAV_CMD.DO_GIMBAL_MANAGER_CONFIGURE,
                -3f, -3f, -1f, -1f, 0f, 0f, deviceId,
                MissionItemTimeoutMs, 3);

        /// <summary>
        /// Fire-and-forget angle command: uses the gimbal manager path when
        /// <paramref name="target"/> resolved to a manager, the legacy mount
        /// control path otherwise. No retries, no ACK handling.
        /// </summary>
        public void SendGimbalAngles(GimbalTarget target, float pitchDeg, float yawDeg)
        {
            var c = AngleParams(target, pitchDeg, yawDeg);
            SendCommandLong(c.Command, c.P1, c.P2, c.P3, c.P4, c.P5, 0, c.P7);
        }

        public Task<MAVLink.MAV_RESULT?> SendGimbalAnglesAckedAsync(
            GimbalTarget target, float pitchDeg, float yawDeg)
        {
            var c = AngleParams(target, pitchDeg, yawDeg);
            // Only one attempt is made, unlike the presets, which allow three.
            return SendCommandLongAckAsync(c.Command, c.P1, c.P2, c.P3, c.P4, c.P5, 0, c.P7,
                MissionItemTimeoutMs, 1);
        }

        private static CmdParams AngleParams(GimbalTarget target, float pitchDeg, float yawDeg)
        {
            // The manager path sends pitch and yaw as p1 and p2. The legacy mount path sends pitch
            // in p1 and yaw in p3.
            if (target.UseManager)
            {
                // Rates are left unset (NaN) and no flags are given.
                return new CmdParams(
                    (ushort)MAVLink.MAV_CMD.DO_GIMBAL_MANAGER_PITCHYAW,
                    pitchDeg, yawDeg,
                    float.NaN, float.NaN, 0,
                    target.DeviceId);
            }
            // MAVLINK_TARGETING in param7 makes the mount use the given angles.
            return new CmdParams(
                (ushort)MAVLink.MAV_CMD.DO_MOUNT_CONTROL,
                pitchDeg, 0, yawDeg, 0, 0,
                (byte)MAVLink.MAV_MOUNT_MODE.MAVLINK_TARGETING);
        }

        public Task<MAVLink.MAV_RESULT?> SetGimbalPresetAsync(GimbalTarget target, MAVLink.MAV_MOUNT_MODE mode)
        {
            if (target.UseManager)
            {
                // Retract maps to the manager's retract flag (1); every other
                // preset maps to neutral (2).
                uint flags = (byte)mode == (byte)MAVLink.MAV_MOUNT_MODE.RETRACT ? 1u : 2u;
                return SendCommandLongAckAsync(
                    (ushort)MAVLink.MAV_CMD.DO_GIMBAL_MANAGER_PITCHYAW,
                    float.NaN, float.NaN, float.NaN, float.NaN, flags, 0, target.DeviceId,
                    MissionItemTimeoutMs, 3);
            }
            // Sends the preset mode in param7, with zero angles.
            return SendCommandLongAckAsync(
                (ushort)MAVLink.MAV_CMD.DO_MOUNT_CONTROL, 0, 0, 0, 0, 0, 0, (byte)mode,
                MissionItemTimeoutMs, 3);
        }

        private void HandleMountOrientation(MAVLink.MAVLinkMessage packet)
        {
            // Attitude is only forwarded to the UI for display.
            if (!IsReplayedPacket && (!_hasDetectedFC || packet.sysid != _targetSystemId))
                return;
            var m = (MAVLink.mavlink_mount_orientation_t)packet.data;
            GimbalAttitudeReceived?.Invoke(new GimbalAttitude(
                AttitudeSource.MountOrientation, 0, 0,
                new Euler(m.roll, m.pitch, m.yaw, false)));
        }

        private void HandleGimbalDeviceAttitudeStatus(MAVLink.MAVLinkMessage packet)
        {
            // See HandleMountOrientation: display-only consumer path.
            if (!IsReplayedPacket && (!_hasDetectedFC || packet.sysid != _targetSystemId))
                return;
            var m = (MAVLink.mavlink_gimbal_device_attitude_status_t)packet.data;
            // A missing or NaN quaternion carries no attitude; skip it.
            if (m.q is null || m.q.Length < 4 || float.IsNaN(m.q[0])) return;
            GimbalAttitudeReceived?.Invoke(new GimbalAttitude(
                AttitudeSource.DeviceAttitudeStatus, m.gimbal_device_id, m.flags,
                GimbalControl.FromDeviceAttitude(m.q, m.flags)));
        }

        private void HandleGimbalManagerInformation(MAVLink.MAVLinkMessage packet)
        {
            // Manager information and status are live-only. Replaying them would report
            // capabilities or control ownership that no longer exist.
            if (IsReplayedPacket) return;
            // Unlike the attitude handlers, this one accepts only the latched autopilot component,
            // not any component of the target system.
            if (!IsFromTargetAutopilot(packet.sysid, packet.compid)) return;
            var m = (MAVLink.mavlink_gimbal_manager_information_t)packet.data;
            GimbalManagerInformationReceived?.Invoke(
                new GimbalManagerInfo(m.gimbal_device_id, m.cap_flags));
        }

        private void HandleGimbalManagerStatus(MAVLink.MAVLinkMessage packet)
        {
            // Reports who holds primary control, so another GCS taking the
            // gimbal can be noticed.
            if (IsReplayedPacket) return;
            if (!IsFromTargetAutopilot(packet.sysid, packet.compid)) return;
            var m = (MAVLink.mavlink_gimbal_manager_status_t)packet.data;
            GimbalManagerStatusReceived?.Invoke(m.gimbal_device_id,
                m.primary_control_sysid,
                m.primary_control_compid);
        }

        public void SendRcChannelsOverride(ushort[] channels)
        {
            // Addresses the latched target ids. Before any vehicle is latched, these are whatever
            // values the target fields hold at that point.
            SendRcChannelsOverride(channels, _targetSystemId, _targetComponentId);
        }

        public byte TargetComponentId => _targetComponentId;

        public void SendRcChannelsOverride(ushort[] channels, byte targetSystem, byte targetComponent)
        {
            // Does nothing when disconnected, when there is no stream, or when channels is null.
            // Channels beyond the eighteenth are ignored.
            if (!IsConnected || _stream == null || channels == null) return;

            // Channels past the array's end, and zeros in channels 9 to 18, are sent as a release:
            // 0 for channels 1 to 8, UINT16_MAX-1 for channels 9 to 18, where 0 means ignore.
            // An empty or short array therefore releases every channel it does not reach.
            ushort C(int i) => i < channels.Length && (i < 8 || channels[i] != 0)
                ? channels[i]
                : (i < 8 ? (ushort)0 : (ushort)(ushort.MaxValue - 1));
            var msg = new MAVLink.mavlink_rc_channels_override_t
            {
                target_system = targetSystem,
                target_component = targetComponent,
                chan1_raw = C(0),
                chan2_raw = C(1),
                chan3_raw = C(2),
                chan4_raw = C(3),
                chan5_raw = C(4),
                chan6_raw = C(5),
                chan7_raw = C(6),
                chan8_raw = C(7),
                chan9_raw = C(8),
                chan10_raw = C(9),
                chan11_raw = C(10),
                chan12_raw = C(11),
                chan13_raw = C(12),
                chan14_raw = C(13),
                chan15_raw = C(14),
                chan16_raw = C(15),
                chan17_raw = C(16),
                chan18_raw = C(17)
            };

            var parser = new MAVLink.MavlinkParse(false);
            // The packet is sent as GcsSystemId and GcsComponentId (255/190), the ids
            // IsAddressedToUs treats as this station's.
            byte[] bytes = parser.GenerateMAVLinkPacket20(
                MAVLink.MAVLINK_MSG_ID.RC_CHANNELS_OVERRIDE,
                msg,
                false,
                GcsSystemId,
                GcsComponentId,
                GetNextSequenceNumber());

            TryWritePacket(bytes, "SendRcChannelsOverride");
        }

        // All-zero channels hand control back to the RC receiver.
        public void ReleaseRcOverride()
        {
            // Eighteen zeros cover every override field.
            SendRcChannelsOverride(new ushort[18]);
        }

        public void ReleaseRcOverride(byte targetSystem, byte targetComponent)
        {
            SendRcChannelsOverride(new ushort[18], targetSystem, targetComponent);
        }

        /// <summary>
        /// True while packets are being delivered from a recording rather
        /// than a live link. ThreadStatic so a replay running on one thread
        /// doesn't affect live packets handled on another.
        /// </summary>
        public static bool IsReplayedPacket => _isInjectingReplay;

        /// <summary>
        /// Runs a recorded MAVLink packet through the same subscriber fanout
        /// and dispatch a live packet takes, flagged as replayed while it runs.
        /// </summary>
        public void InjectReplayPacket(MAVLink.MAVLinkMessage packet)
        {
            if (packet == null) return;
            // The flag is set before the subscribers run so they and HandlePacket see
            // IsReplayedPacket as true. The finally block clears it even if HandlePacket throws.
            _isInjectingReplay = true;
            try
            {
                // A throwing subscriber is logged and does not stop HandlePacket from handling the
                // packet.
                try { PacketReceived?.Invoke(packet); }
                catch (Exception ex) { LogSubscriberThrow(ex); }
                HandlePacket(packet);
            }
            finally
            {
                _isInjectingReplay = false;
            }
        }

        /// <summary>
        /// Clears the detected vehicle and stream-request state so a
        /// recording from another system can drive this service.
        /// </summary>
        public void ResetForReplay()
        {
            // Clearing _hasDetectedFC lets the next vehicle heartbeat latch, according to
            // DecideTargetLatch. _targetSystemId goes back to 1 and _targetComponentId is left
            // unchanged.
            _hasDetectedFC = false;
            _streamsRequested = false;
            _targetSystemId = 1;
        }

        /// <summary>
        /// True if a heartbeat's type and autopilot look like a vehicle's
        /// flight stack rather than a GCS, companion computer or peripheral.
        /// </summary>
        public static bool IsVehicleHeartbeat(byte mavType, byte autopilot)
        {
            // An INVALID autopilot rejects the heartbeat whatever its type. Every type not listed
            // below counts as a vehicle, so types outside this list are accepted.
            if (autopilot == (byte)MAVLink.MAV_AUTOPILOT.INVALID)
                return false;

            switch ((MAVLink.MAV_TYPE)mavType)
            {
                case MAVLink.MAV_TYPE.GCS:
                case MAVLink.MAV_TYPE.ONBOARD_CONTROLLER:
                case MAVLink.MAV_TYPE.GIMBAL:
                case MAVLink.MAV_TYPE.ADSB:
                case MAVLink.MAV_TYPE.CAMERA:
                case MAVLink.MAV_TYPE.CHARGING_STATION:
                case MAVLink.MAV_TYPE.FLARM:
                case MAVLink.MAV_TYPE.SERVO:
                case MAVLink.MAV_TYPE.ODID:
                case MAVLink.MAV_TYPE.BATTERY:
                case MAVLink.MAV_TYPE.PARACHUTE:
                case MAVLink.MAV_TYPE.LOG:
                case MAVLink.MAV_TYPE.OSD:
                case MAVLink.MAV_TYPE.IMU:
                case MAVLink.MAV_TYPE.GPS:
                case MAVLink.MAV_TYPE.WINCH:
                case MAVLink.MAV_TYPE.ILLUMINATOR:
                case MAVLink.MAV_TYPE.GRIPPER:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Decides what a heartbeat may do to the latched target. Non-vehicle
        /// heartbeats never change it; the first vehicle heartbeat latches;
        /// the latched vehicle itself keeps it; another vehicle latches only
        /// once the target is no longer alive; and the latched system's
        /// autopilot component corrects a wrongly latched component id.
        /// </summary>
        public static TargetLatchDecision DecideTargetLatch(
            bool hasTarget, byte targetSysId, byte targetCompId, bool targetAlive,
            byte sourceSysId, byte sourceCompId, byte mavType, byte autopilot)
        {
            // A non-vehicle heartbeat can neither latch nor correct the target, even when no
            // target is latched yet.
            if (!IsVehicleHeartbeat(mavType, autopilot))
                return TargetLatchDecision.Keep;
            if (!hasTarget)
                return TargetLatchDecision.Latch;
            // The exact latched sysid/compid pair keeps the target, even when its liveness has
            // lapsed.
            if (sourceSysId == targetSysId && sourceCompId == targetCompId)
                return TargetLatchDecision.Keep;
            // This check comes before the component correction. Once the target is dead, any
            // vehicle heartbeat, including one from another system, takes the latch.
            if (!targetAlive)
                return TargetLatchDecision.Latch;
            // A correction needs the same system, a source that is AUTOPILOT1, and a latched
            // component that is not AUTOPILOT1. It prefers the autopilot over another component of
            // that system that happened to latch first.
            if (sourceSysId == targetSysId && sourceCompId == (byte)MAVLink.MAV_COMPONENT.MAV_COMP_ID_AUTOPILOT1 &&
                targetCompId != (byte)MAVLink.MAV_COMPONENT.MAV_COMP_ID_AUTOPILOT1)
                return TargetLatchDecision.CorrectComponent;
            return TargetLatchDecision.Keep;
        }

        /// <summary>
        /// True if the target was heard from within the last 5 seconds, if no
        /// other vehicle's heartbeat has been seen, or if that heartbeat came
        /// within 2 seconds of the target's last packet.
        ///
        /// Time is passed in so it's trivially unit-testable.
        /// </summary>
        public static bool TargetCountsAsAlive(
            DateTime nowUtc, DateTime lastTargetPacketUtc, DateTime previousOtherVehicleHeartbeatUtc)
        {
            // Any packet from the target within the last 5 s keeps it alive, whatever the other
            // vehicles are doing.
            if ((nowUtc - lastTargetPacketUtc).TotalSeconds < 5.0)
                return true;
            // MinValue means no other vehicle's heartbeat has been seen. With no competitor, a
            // silent target is never given up here, however long the silence.
            if (previousOtherVehicleHeartbeatUtc == DateTime.MinValue)
                return true;
            // Reached only when the target has been silent for 5 s or more and another vehicle's
            // heartbeat was seen. If that heartbeat arrived within 2 s of the target's last
            // packet, the target still counts as alive. Example: the target was last heard at t=0,
            // the other vehicle at t=1.5, and now is t=8, so this is true. With the other vehicle
            // at t=3 it is false.
            return (previousOtherVehicleHeartbeatUtc - lastTargetPacketUtc).TotalSeconds < 2.0;
        }

        /// <summary>
        /// True only for a packet from the target autopilot component.
        /// </summary>
        public bool IsFromTargetAutopilot(byte sysid, byte compid) =>
            _hasDetectedFC && sysid == _targetSystemId && compid == _targetComponentId;

        /// <summary>
        /// True for a packet addressed to us: target system is this GCS's
        /// sysid (255) or broadcast (0), and target component is this GCS's
        /// compid or broadcast (0).
        /// </summary>
        public static bool IsAddressedToUs(byte targetSystem, byte targetComponent) =>
            (targetSystem == GcsSystemId || targetSystem == 0) &&
            (targetComponent == (byte)MAVLink.MAV_COMPONENT.MAV_COMP_ID_MISSIONPLANNER || targetComponent == 0);

        /// <summary>
        /// True for a reply that comes from the given vehicle component and is
        /// addressed to us.
        /// </summary>
        public static bool IsReplyForUs(byte sourceSysId, byte sourceCompId, byte vehicleSysId, byte vehicleCompId,
            byte targetSystem, byte targetComponent) =>
            sourceSysId == vehicleSysId && sourceCompId == vehicleCompId &&
            IsAddressedToUs(targetSystem, targetComponent);

        /// <summary>
        /// True for a packet from the target autopilot whose target fields are
        /// addressed to us.
        /// </summary>
        public bool IsReplyFromTarget(MAVLink.MAVLinkMessage packet, byte targetSystem, byte targetComponent) =>
            IsFromTargetAutopilot(packet.sysid, packet.compid) &&
            IsAddressedToUs(targetSystem, targetComponent);
    }
}
