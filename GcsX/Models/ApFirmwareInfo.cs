namespace GcsX.Models;

/// <summary>
/// One firmware build: an entry of the ArduPilot manifest (manifest.json field names in the
/// comments) or a company build from <c>CompanyFirmwareCatalog</c>.
/// </summary>
public sealed class ApFirmwareInfo
{
    /// <summary>"vehicletype": Copter, Plane, Rover, Sub, AntennaTracker, Heli, Blimp, …</summary>
    public string? VehicleType { get; set; }

    /// <summary>"platform": the board name, e.g. CubeOrange.</summary>
    public string? Platform { get; set; }

    /// <summary>"mav-firmware-version-type": OFFICIAL, BETA, DEV or STABLE-x.y.z.</summary>
    public string? ReleaseType { get; set; }

    /// <summary>"format": apj, hex, bin, …</summary>
    public string? Format { get; set; }

    /// <summary>"mav-firmware-version".</summary>
    public string? Version { get; set; }

    /// <summary>"mav-firmware-version-str".</summary>
    public string? VersionStr { get; set; }

    /// <summary>"url": where the file is downloaded from.</summary>
    public string? Url { get; set; }

    /// <summary>"mav-type": MAV_TYPE name, e.g. QUADROTOR or HELICOPTER.</summary>
    public string? MavType { get; set; }

    /// <summary>"latest": 1 for the newest build of its kind.</summary>
    public int Latest { get; set; }

    /// <summary>Build number of a company build; null for manifest entries.</summary>
    public int? CompanyBuild { get; set; }

    /// <summary>Git blob SHA-1 of the file, when the catalogue carries one; checked after download.</summary>
    public string? GitBlobSha { get; set; }

    /// <summary>
    /// The vehicle filter group. The manifest's vehicletype already uses the group names; a
    /// helicopter build is grouped as Heli even when its vehicletype says Copter.
    /// </summary>
    public string? VehicleGroup =>
        string.Equals(MavType, "HELICOPTER", StringComparison.OrdinalIgnoreCase) ? "Heli" : VehicleType;
}
