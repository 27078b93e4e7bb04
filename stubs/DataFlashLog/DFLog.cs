// Stand-in for the DataFlash log library the program was written against: the ERR/EV id names
// of the DataFlash log format and the GPS week/time-of-week to UTC conversion.
namespace MissionPlanner.Utilities;

public static class DFLog
{
    // GPS time runs ahead of UTC by the leap seconds added since 1980; 18 since 2017-01-01.
    private const int GpsLeapSeconds = 18;

    private static readonly DateTime GpsEpoch = new(1980, 1, 6, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>ERR record Subsys values.</summary>
    public enum LogErrorSubsystem : byte
    {
        MAIN = 1,
        RADIO = 2,
        COMPASS = 3,
        OPTFLOW = 4,
        FAILSAFE_RADIO = 5,
        FAILSAFE_BATT = 6,
        FAILSAFE_GPS = 7,
        FAILSAFE_GCS = 8,
        FAILSAFE_FENCE = 9,
        FLIGHT_MODE = 10,
        GPS = 11,
        CRASH_CHECK = 12,
        FLIP = 13,
        AUTOTUNE = 14,
        PARACHUTES = 15,
        EKFCHECK = 16,
        FAILSAFE_EKFINAV = 17,
        BARO = 18,
        CPU = 19,
        FAILSAFE_ADSB = 20,
        TERRAIN = 21,
        NAVIGATION = 22,
        FAILSAFE_TERRAIN = 23,
        EKF_PRIMARY = 24,
        THRUST_LOSS_CHECK = 25,
        FAILSAFE_SENSORS = 26,
        FAILSAFE_LEAK = 27,
        PILOT_INPUT = 28,
        FAILSAFE_VIBE = 29,
        INTERNAL_ERROR = 30,
        FAILSAFE_DEADRECKON = 31,
    }

    /// <summary>
    /// ERR record ECode values. The format gives each subsystem its own codes; one name per value
    /// here, after its most common use (0 resolved and 1 occurred for every failsafe subsystem,
    /// 1 is also a crash for CRASH_CHECK, 2 is a bad variance for EKFCHECK and a glitch for GPS).
    /// </summary>
    public enum LogErrorCode : byte
    {
        ERROR_RESOLVED = 0,
        FAILSAFE_OCCURRED = 1,
        BAD_VARIANCE = 2,
        RESTARTED_RTL = 3,
        UNHEALTHY = 4,
        DEST_OUTSIDE_FENCE = 5,
        RTL_MISSING_RNGFND = 6,
    }

    /// <summary>EV record Id values.</summary>
    public enum Log_Event : byte
    {
        ARMED = 10,
        DISARMED = 11,
        AUTO_ARMED = 15,
        LAND_COMPLETE_MAYBE = 17,
        LAND_COMPLETE = 18,
        LOST_GPS = 19,
        FLIP_START = 21,
        FLIP_END = 22,
        SET_HOME = 25,
        SET_SIMPLE_ON = 26,
        SET_SIMPLE_OFF = 27,
        NOT_LANDED = 28,
        SET_SUPERSIMPLE_ON = 29,
        AUTOTUNE_INITIALISED = 30,
        AUTOTUNE_OFF = 31,
        AUTOTUNE_RESTART = 32,
        AUTOTUNE_SUCCESS = 33,
        AUTOTUNE_FAILED = 34,
        AUTOTUNE_REACHED_LIMIT = 35,
        AUTOTUNE_PILOT_TESTING = 36,
        AUTOTUNE_SAVEDGAINS = 37,
        SAVE_TRIM = 38,
        SAVEWP_ADD_WP = 39,
        FENCE_ENABLE = 41,
        FENCE_DISABLE = 42,
        GRIPPER_GRAB = 46,
        GRIPPER_RELEASE = 47,
        PARACHUTE_DISABLED = 49,
        PARACHUTE_ENABLED = 50,
        PARACHUTE_RELEASED = 51,
        LANDING_GEAR_DEPLOYED = 52,
        LANDING_GEAR_RETRACTED = 53,
        MOTORS_EMERGENCY_STOPPED = 54,
        MOTORS_EMERGENCY_STOP_CLEARED = 55,
        MOTORS_INTERLOCK_DISABLED = 56,
        MOTORS_INTERLOCK_ENABLED = 57,
        EKF_ALT_RESET = 60,
        LAND_CANCELLED_BY_PILOT = 61,
        EKF_YAW_RESET = 62,
        GPS_PRIMARY_CHANGED = 67,
        STANDBY_ENABLE = 74,
        STANDBY_DISABLE = 75,
    }

    /// <summary>
    /// UTC time of a GPS week number and seconds into that week. Week 0 is what a receiver without
    /// time reports, so it gives DateTime.MinValue.
    /// </summary>
    public static DateTime gpsTimeToTime(int week, double secOfWeek)
    {
        if (week <= 0)
            return DateTime.MinValue;
        return GpsEpoch.AddDays(week * 7.0).AddSeconds(secOfWeek - GpsLeapSeconds);
    }
}
