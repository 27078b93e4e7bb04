using MAVLink;

namespace GcsX.Services;

/// <summary>MAV_CMD ids as the plain numbers the command senders take, under the names their callers use.</summary>
public static class MavCmd
{
    public const ushort DO_MOTOR_TEST = (ushort)MAV_CMD.DO_MOTOR_TEST;
    public const ushort MAV_CMD_DO_SET_HOME = (ushort)MAV_CMD.DO_SET_HOME;
    public const ushort MAV_CMD_DO_DIGICAM_CONTROL = (ushort)MAV_CMD.DO_DIGICAM_CONTROL;
}
