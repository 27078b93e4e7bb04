using System;
using MAVLink;

namespace GcsX.Utils;

/// <summary>
/// Pure, UI/transport-free math and policy used by the gimbal page.
/// </summary>
public static class GimbalControl
{
    // GIMBAL_DEVICE_FLAGS bits that decide whether the shown yaw is an earth-frame heading.
    public const ushort FlagYawLock = 16;            // heading independent of vehicle
    /// <summary>
    /// A vehicle-frame bit overrides yaw lock, so 16|32 reads as relative to the vehicle.
    /// </summary>
    public const ushort FlagYawInVehicleFrame = 32;  // yaw resolved in the vehicle frame
    /// <summary>
    /// Checked before the other two bits, so 64 combined with any of them still counts as an
    /// earth-frame heading.
    /// </summary>
    public const ushort FlagYawInEarthFrame = 64;    // yaw resolved to a true-north heading

    /// <summary>ZYX Euler angles (degrees) from the convention the abstract gimbal uses.</summary>
    public readonly record struct Euler(double RollDeg, double PitchDeg, double YawDeg,
        bool YawIsEarthFrame);

    /// <summary>Where an attitude frame came from.</summary>
    public enum AttitudeSource
    {
        DeviceAttitudeStatus = 0,
        MountOrientation = 1,
    }

    /// <remarks>
    /// ZYX convention: roll and yaw in ±180°, pitch from a clamped asin in ±90°.
    /// </remarks>
    public static (double Roll, double Pitch, double Yaw) QuaternionToEulerDeg(float w, float x, float y, float z)
    {
        // Roll and yaw use Atan2 over both terms, so they cover the full ±180° without dividing by
        // zero when a denominator reaches 0.
        double roll = Math.Atan2(2d * (w * x + y * z), 1d - 2d * (x * x + y * y));
        // Float rounding can push the sine a hair past ±1 near straight up or down, and Asin would
        // then return NaN; the clamp pins it to ±90°.
        double pitch = Math.Asin(Math.Clamp(2d * (w * y - z * x), -1d, 1d));
        double yaw = Math.Atan2(2d * (w * z + x * y), 1d - 2d * (y * y + z * z));
        // All three come out of Atan2/Asin in radians and convert to degrees together, e.g. π/2
        // becomes 90.
        return (roll * 180d / Math.PI, pitch * 180d / Math.PI, yaw * 180d / Math.PI);
    }

    /// <summary>
    /// Flags of 0 give false, so yaw with no frame bits is treated as relative to the vehicle.
    /// </summary>
    public static bool IsYawEarthFrame(ushort flags)
    {
        // Earth frame wins over vehicle frame.
        if ((flags & FlagYawInEarthFrame) != 0)
            return true;
        if ((flags & FlagYawInVehicleFrame) != 0)
            return false;

        // Yaw lock alone means the heading is held independent of the vehicle.
        return (flags & FlagYawLock) != 0;
    }

    /// <summary>
    /// Needs at least four elements ordered w, x, y, z; a shorter array throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static Euler FromDeviceAttitude(float[] q, ushort flags)
    {
        var (r, p, y) = QuaternionToEulerDeg(q[0], q[1], q[2], q[3]);
        return new Euler(r, p, y, IsYawEarthFrame(flags));
    }

    /// <summary>
    /// Brings any angle into (-180, 180]. ±180 maps to +180 because the two bearings
    /// are the same direction and a consumer that wraps further would flip sign.
    /// </summary>
    public static double Wrap180(double deg)
    {
        // The C# % keeps the sign of the dividend, so -540 % 360 is -180, which the next branch
        // turns into +180.
        double d = deg % 360;
        // For example, 270 becomes -90 and 540 becomes 180 (180 is not over 180, so it stays).
        if (d > 180) d -= 360;
        else if (d <= -180) d += 360;
        return d;
    }

    /// <summary>
    /// Yaw expressed relative to <paramref name="vehicleHeadingDeg"/> — the value the
    /// controls must show so that dragging back to "aligned with the vehicle" lands on 0.
    /// </summary>
    public static double BodyYawDeg(Euler e, double vehicleHeadingDeg) =>
        e.YawIsEarthFrame ? Wrap180(e.YawDeg - vehicleHeadingDeg) : Wrap180(e.YawDeg);

    /// <summary>
    /// Whether an attitude frame from <paramref name="source"/> may drive the shown attitude.
    /// DEVICE_ATTITUDE_STATUS always does; MountOrientation only once the device frame has been
    /// quiet for longer than <see cref="AttitudeStaleAfter"/>, so the display does not freeze.
    /// </summary>
    public static bool AcceptAttitude(GimbalControl.AttitudeSource source, DateTime nowUtc,
        DateTime lastDeviceStatusUtc) =>
        source == GimbalControl.AttitudeSource.DeviceAttitudeStatus
        || nowUtc - lastDeviceStatusUtc > AttitudeStaleAfter;

    /// <summary>
    /// Mount mode to restore from the default-mode parameter. A missing, NaN, fractional or
    /// unknown value falls back to RC targeting.
    /// </summary>
    public static MAV_MOUNT_MODE RestoreModeFor(float? defaultModeParam)
    {
        // A pattern match against float fails for null. NaN is rejected explicitly because
        // comparing it to its own floor is never equal. Infinity equals its floor and reaches the
        // switch.
        if (defaultModeParam is not float mode || float.IsNaN(mode) || mode != MathF.Floor(mode))
            return MAV_MOUNT_MODE.RC_TARGETING;

        // The cast is exact because fractional values were already turned away; 4 and 5 fall to
        // the default arm.
        return (int)mode switch
        {
            0 => MAV_MOUNT_MODE.RETRACT,
            1 => MAV_MOUNT_MODE.NEUTRAL,
            2 => MAV_MOUNT_MODE.MAVLINK_TARGETING,
            3 => MAV_MOUNT_MODE.RC_TARGETING,
            6 => MAV_MOUNT_MODE.HOME_LOCATION,
            _ => MAV_MOUNT_MODE.RC_TARGETING,
        };
    }

    /// <summary>
    /// Whether a takeover command may have taken effect: no answer, accepted or in progress.
    /// </summary>
    public static bool TakeoverMayHaveApplied(MAV_RESULT? result) =>
        result is null or MAV_RESULT.ACCEPTED or MAV_RESULT.IN_PROGRESS;

    /// <summary>
    /// All three must hold: restoring needs a live link, a takeover that may have applied, and no
    /// retract done through the card.
    /// </summary>
    public static bool ShouldRestoreOnLeave(bool connected, bool mayHaveTakenControl, bool retractedByCard) =>
        connected && mayHaveTakenControl && !retractedByCard;

    /// <summary>
    /// Under the gimbal manager, restoring through mount configure is allowed only when zero or one
    /// gimbal is advertised.
    /// </summary>
    public static bool CanRestoreViaMountConfigure(bool usedGimbalManager, int advertisedGimbalCount) =>
        !usedGimbalManager || advertisedGimbalCount <= 1;

    /// <summary>User-facing text for a command result; null when it succeeded or is in progress.</summary>
    public static string? DescribeResult(string label, MAV_RESULT? result) => result switch
    {
        null => label + ": 응답 없음 — 기체에 전달되지 않았을 수 있습니다.",
        MAV_RESULT.ACCEPTED or MAV_RESULT.IN_PROGRESS => null,
        MAV_RESULT.FAILED => label + ": 실패 (FAILED) — 마운트가 설정되지 않았거나(MNT1_TYPE=0) 각도가 범위를 벗어났습니다.",
        MAV_RESULT.UNSUPPORTED => label + ": 미지원 (UNSUPPORTED) — 이 펌웨어는 마운트 명령을 처리하지 않습니다.",
        MAV_RESULT.DENIED => label + ": 거부됨 (DENIED)",
        MAV_RESULT.TEMPORARILY_REJECTED => label + ": 일시 거부 (TEMPORARILY_REJECTED) — 잠시 후 다시 시도하세요.",
        _ => $"{label}: {result}",
    };

    /// <summary>
    /// How long DEVICE_ATTITUDE_STATUS must be quiet before MountOrientation may supply the
    /// shown attitude.
    /// </summary>
    public static readonly TimeSpan AttitudeStaleAfter = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Interval the controls emit GIMBAL_DEVICE_SET_ATTITUDE at, enforced by
    /// <see cref="SetpointGate{T}"/>.
    /// </summary>
    public static readonly TimeSpan SetpointInterval = TimeSpan.FromMilliseconds(66);
}
