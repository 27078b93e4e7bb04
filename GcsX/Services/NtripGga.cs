using System.Globalization;

namespace GcsX.Services;

/// <summary>Builder for the minimal NMEA GGA sentence that VRS casters
/// require as periodic upstream. Carries time/position/quality/satellites/altitude
/// plus fixed HDOP and geoidal-separation values; the differential age and
/// station id fields are left empty.</summary>
public static class NtripGga
{
    /// <summary>fix_type (GPS_FIX_TYPE numbering) -> NMEA quality digit.</summary>
    public static int QualityFromFixType(int fixType) => fixType switch
    {
        3 => 1,   // GPS/SPS
        4 => 2,   // DGPS/SBAS
        5 => 5,   // RTK float
        6 => 4,   // RTK fixed
        _ => 1,
    };

    public static string Build(double latitude, double longitude, double altitude,
                               int quality, int satellites, DateTime utc)
    {
        var inv = CultureInfo.InvariantCulture;
        string time = utc.ToString("HHmmss.ff", inv);

        double la = Math.Abs(latitude);
        int ladeg = (int)la;
        // Converts fractional degrees to NMEA ddmm.mmmmm form, e.g. 47.5 becomes degrees 47 and
        // minutes 30.00000, written "4730.00000".
        double lamin = (la - ladeg) * 60.0;
        string latHem = latitude >= 0 ? "N" : "S";
        string latStr = ladeg.ToString("00", inv) + lamin.ToString("00.00000", inv);

        double lo = Math.Abs(longitude);
        int lodeg = (int)lo;
        double lomin = (lo - lodeg) * 60.0;
        string lonHem = longitude >= 0 ? "E" : "W";
        // Longitude uses three degree digits, so 8.25 becomes "00815.00000".
        string lonStr = lodeg.ToString("000", inv) + lomin.ToString("00.00000", inv);

        // HDOP 0.9 and geoidal separation 0.0 are fixed; satellites are clamped to two digits.
        string core = string.Format(inv,
            "GPGGA,{0},{1},{2},{3},{4},{5},{6:00},0.9,{7:F1},M,0.0,M,,",
            time, latStr, latHem, lonStr, lonHem, quality,
            Math.Clamp(satellites, 0, 99), altitude);

        // The NMEA checksum is the XOR of every character between '$' and '*', so it must be
        // computed on core before those are added.
        int checksum = 0;
        for (int i = 0; i < core.Length; i++) checksum ^= core[i];

        return $"${core}*{checksum:X2}\r\n";
    }
}
