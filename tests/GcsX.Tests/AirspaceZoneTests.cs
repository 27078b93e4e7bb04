/*
 * Checks AirspaceZone.ContainsPoint for both zone shapes: a circle given as a centre and a radius
 * in metres, and a polygon given as a list of vertices. Points sit just inside and just outside
 * each boundary.
 */
using Xunit;
using GcsX.Services;

namespace GcsX.Tests;

public class AirspaceZoneTests
{
    [Fact]
    public void Circle_contains_points_within_its_radius()
    {
        // The circle test uses a 1000 m radius. At roughly 111 km per degree of latitude, offsets
        // of 0.0089 and 0.0091 degrees fall on either side of that radius.
        var zone = new AirspaceZone { IsCircle = true, Center = (37.5, 127.0), RadiusMeters = 1000 };
        Assert.True(zone.ContainsPoint(37.5, 127.0));
        Assert.True(zone.ContainsPoint(37.5 + 0.0089, 127.0));   // ~990 m north
        Assert.False(zone.ContainsPoint(37.5 + 0.0091, 127.0));  // ~1010 m north
        Assert.False(zone.ContainsPoint(37.5, 127.02));          // ~1.8 km east
    }

    [Fact]
    public void Polygon_contains_points_inside_its_outline_only()
    {
        // An L-shape: the notch at the upper right is outside.
        var zone = new AirspaceZone
        {
            IsCircle = false,
            PolygonPoints = new() { (0, 0), (0, 2), (1, 2), (1, 1), (2, 1), (2, 0) },
        };
        Assert.True(zone.ContainsPoint(0.5, 0.5));
        Assert.True(zone.ContainsPoint(0.5, 1.5));
        Assert.True(zone.ContainsPoint(1.5, 0.5));
        // The point (1.5, 1.5) lies in the square between (1,1) and (2,2) that the L-shape leaves
        // out. It is inside the bounding box but outside the outline, so the result has to come
        // from the polygon edges.
        Assert.False(zone.ContainsPoint(1.5, 1.5));
        Assert.False(zone.ContainsPoint(-0.1, 0.5));
        Assert.False(zone.ContainsPoint(0.5, 2.1));
    }
}
