using System.Collections.Generic;

namespace GcsX.Services;

/// <summary>A no-fly or restricted zone: a circle (Center, RadiusMeters) or a polygon.</summary>
public class AirspaceZone
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    /// <summary>Map colour as "#RRGGBB".</summary>
    public string Color { get; init; } = "#E53935";
    public bool IsCircle { get; init; }
    public (double Lat, double Lon) Center { get; init; }
    public int RadiusMeters { get; init; }
    public List<(double Lat, double Lon)> PolygonPoints { get; init; } = new();

    /// <summary>
    /// Circle: great-circle distance to the centre within the radius. Polygon: even-odd ray
    /// casting with longitude as x and latitude as y; fewer than three vertices contain nothing.
    /// </summary>
    public bool ContainsPoint(double lat, double lon)
    {
        if (IsCircle)
            return AirspaceService.DistanceMetersStatic(Center.Lat, Center.Lon, lat, lon) <= RadiusMeters;

        var poly = PolygonPoints;
        if (poly.Count < 3) return false;
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            if ((poly[i].Lat > lat) != (poly[j].Lat > lat) &&
                lon < (poly[j].Lon - poly[i].Lon) * (lat - poly[i].Lat) / (poly[j].Lat - poly[i].Lat) + poly[i].Lon)
                inside = !inside;
        }
        return inside;
    }
}
