using System;

namespace GcsX.Services;

/// <summary>
/// Rules that turn vehicle state into alert levels (0 none, 1 warning, 2 emergency) and decide
/// which messages are spoken or shown.
/// </summary>
public static class VehicleAlertRules
{
    // MAV_STATE
    private const byte MavStateCritical = 5;
    private const byte MavStateEmergency = 6;
    private const byte MavStateFlightTermination = 8;

    // GPS_FIX_TYPE
    private const int GpsFix2D = 2;
    private const int GpsFix3D = 3;

    // MAV_SEVERITY
    private const byte SeverityCritical = 2;

    /// <summary>HEARTBEAT.system_status: CRITICAL (failsafe) is 1, EMERGENCY or termination is 2.</summary>
    public static int SystemStatusAlertLevel(byte systemStatus) => systemStatus switch
    {
        MavStateCritical => 1,
        MavStateEmergency or MavStateFlightTermination => 2,
        _ => 0,
    };

    /// <summary>3D fix or better is 0, a 2D fix is 1, no fix (or no GPS) is 2.</summary>
    public static int GpsFixAlertLevel(int fixType) =>
        fixType >= GpsFix3D ? 0 : fixType == GpsFix2D ? 1 : 2;

    /// <summary>
    /// The fix the autopilot navigates on: with automatic switching the better receiver,
    /// otherwise the primary one (GPS_PRIMARY = 1 selects the second).
    /// </summary>
    public static int EffectiveGpsFix(int fix1, int fix2, bool autoSwitch, bool primaryIs2)
    {
        if (autoSwitch) return Math.Max(fix1, fix2);
        return primaryIs2 ? fix2 : fix1;
    }

    /// <summary>Commands whose acceptance switches the flight mode.</summary>
    public static bool IsModeChangingCommand(ushort command) => command switch
    {
        20 => true,   // NAV_RETURN_TO_LAUNCH
        21 => true,   // NAV_LAND
        22 => true,   // NAV_TAKEOFF
        84 => true,   // NAV_VTOL_TAKEOFF
        85 => true,   // NAV_VTOL_LAND
        92 => true,   // NAV_GUIDED_ENABLE
        176 => true,  // DO_SET_MODE
        188 => true,  // DO_RETURN_PATH_START
        189 => true,  // DO_LAND_START
        192 => true,  // DO_REPOSITION
        300 => true,  // MISSION_START
        _ => false,
    };

    /// <summary>
    /// STATUSTEXT of CRITICAL or worse is read aloud, except pre-arm and arming-check reports,
    /// which are collected in the pre-arm list instead.
    /// </summary>
    public static bool ShouldSpeakStatusText(byte severity, string text)
    {
        if (severity > SeverityCritical || string.IsNullOrWhiteSpace(text)) return false;
        var body = text.TrimStart();
        return !body.StartsWith("PreArm:", StringComparison.OrdinalIgnoreCase)
            && !body.StartsWith("Arm:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A shown HUD alert is replaced only by one at least as severe (a lower or equal
    /// MAV_SEVERITY number).
    /// </summary>
    public static bool CanReplaceHudAlert(bool hasAlert, byte currentSeverity, byte newSeverity) =>
        !hasAlert || newSeverity <= currentSeverity;
}
