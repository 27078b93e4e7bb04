using GcsX.Models;

namespace GcsX.Services;

/// <summary>Maps MAVLink heartbeat <c>MAV_TYPE</c> values to ArduPilot
/// parameter-metadata folders.</summary>
public static class MetadataVehicles
{
    // The environment setting GCSX_PARAM_METADATA_BASE_URL points the downloads elsewhere, e.g. at a
    // server on this machine.
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("GCSX_PARAM_METADATA_BASE_URL") is { Length: > 0 } value ? value : "https://autotest.ardupilot.org/Parameters/";

    /// <summary>Null for vehicle types we have no metadata set for (camera,
    /// blimp, etc.) — callers treat that as "nothing to show".</summary>
    public static MetadataVehicle? FromMavType(byte mavType)
    {
        // Types not listed, including values outside the MAV_TYPE set, return null.
        switch (mavType)
        {
            case 2:  // MAV_TYPE_QUADROTOR
            case 3:  // MAV_TYPE_COAXIAL
            case 4:  // MAV_TYPE_HELICOPTER
            case 13: // MAV_TYPE_HEXAROTOR
            case 14: // MAV_TYPE_OCTOROTOR
            case 15: // MAV_TYPE_TRICOPTER
            case 29: // MAV_TYPE_DODECAROTOR
            case 35: // MAV_TYPE_DECAROTOR
                return MetadataVehicle.Copter;
            case 1:  // MAV_TYPE_FIXED_WING
            case 16: // MAV_TYPE_FLAPPING_WING
            case 19: // MAV_TYPE_VTOL_DUOROTOR
            case 20: // MAV_TYPE_VTOL_QUADROTOR
            case 21: // MAV_TYPE_VTOL_TILTROTOR
            case 22: // MAV_TYPE_VTOL_RESERVED2
            case 23: // MAV_TYPE_VTOL_RESERVED3
            case 24: // MAV_TYPE_VTOL_RESERVED4
            case 25: // MAV_TYPE_VTOL_RESERVED5
                return MetadataVehicle.Plane;
            case 10: // MAV_TYPE_GROUND_ROVER
            case 11: // MAV_TYPE_SURFACE_BOAT
                return MetadataVehicle.Rover;
            case 12: // MAV_TYPE_SUBMARINE
                return MetadataVehicle.Sub;
            case 5:  // MAV_TYPE_ANTENNA_TRACKER
                return MetadataVehicle.AntennaTracker;
            default:
                return null;
        }
    }

    /// <summary>Vehicle's folder name on autotest.ardupilot.org.</summary>
    public static string FolderName(MetadataVehicle v) => v switch
    {
        MetadataVehicle.Plane => "ArduPlane",
        MetadataVehicle.Rover => "APMrover2",
        MetadataVehicle.Sub => "ArduSub",
        MetadataVehicle.AntennaTracker => "AntennaTracker",
        _ => "ArduCopter",
    };

    public static string Url(MetadataVehicle v) => BaseUrl + FolderName(v) + "/apm.pdef.xml";

    /// <summary>Cache file name for one vehicle's metadata. Copter keeps the
    /// unsuffixed name; every other vehicle gets its own file.</summary>
    public static string CacheFileName(MetadataVehicle v) => v == MetadataVehicle.Copter
        ? "apm_pdef_cache.xml"
        : "apm_pdef_cache_" + FolderName(v) + ".xml";
}
