using System;

namespace GcsX.Models;

/// <summary>One ADS-B traffic report, from the vehicle's ADSB_VEHICLE or the OpenSky service.</summary>
public sealed class AdsbVehicle
{
    public uint Icao { get; init; }
    public string Callsign { get; init; } = string.Empty;
    public double Lat { get; init; }
    public double Lon { get; init; }
    public double AltitudeM { get; init; }
    public double HeadingDeg { get; init; }
    public double GroundSpeedMps { get; init; }
    /// <summary>False when the report carries no valid coordinates.</summary>
    public bool HasPosition { get; init; }
    public DateTime LastSeenUtc { get; init; }

    /// <summary>The callsign, or the ICAO address in hex when there is none.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Callsign) ? Icao.ToString("X6") : Callsign;
}
