using System;
using System.Collections.Generic;
using System.Linq;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// One fence polygon: its vertices in parse order and whether it is an inclusion zone.
/// </summary>
public sealed class FencePolygonData
{
    /// <summary>
    /// Vertices stay in parse order, since reordering them would change the polygon's edges.
    /// </summary>
    public IReadOnlyList<(double Lat, double Lon)> Vertices { get; init; } = Array.Empty<(double Lat, double Lon)>();
    public bool IsInclusion { get; init; }
}

/// <summary>One circular fence region.</summary>
public sealed class FenceCircleData
{
    public double Lat { get; init; }
    public double Lon { get; init; }
    public float RadiusMeters { get; init; }
    public bool IsInclusion { get; init; }
}

/// <summary>
/// Everything parsed out of a fence item list.
/// </summary>
public sealed class FenceGeometryData
{
    /// <summary>
    /// Null when the item list held no return point; any value here blocks write-back as a single
    /// polygon.
    /// </summary>
    public (double Lat, double Lon)? ReturnPoint { get; init; }
    /// <summary>
    /// IsEmpty reads this count, not the parsed lists, so a fence holding only a return point or
    /// unrecognised items is not empty.
    /// </summary>
    public int ItemCount { get; init; }
    /// <summary>
    /// The empty defaults let the write-back check count shapes without null checks.
    /// </summary>
    public IReadOnlyList<FencePolygonData> Polygons { get; init; } = Array.Empty<FencePolygonData>();
    public IReadOnlyList<FenceCircleData> Circles { get; init; } = Array.Empty<FenceCircleData>();
    /// <summary>Items the parser did not recognise — kept verbatim rather than dropped.</summary>
    public IReadOnlyList<MissionItemData> Unrecognized { get; init; } = Array.Empty<MissionItemData>();

    /// <summary>True when the fence has no items at all.</summary>
    public bool IsEmpty => ItemCount == 0;

    /// <summary>
    /// True when the geometry cannot be written back as at most one inclusion polygon:
    /// it has circles, unrecognised items, a return point, several polygons or an exclusion polygon.
    /// </summary>
    public bool HasShapesUploadCannotWriteBack =>
        Circles.Count > 0 ||
        Unrecognized.Count > 0 ||
        ReturnPoint.HasValue ||
        Polygons.Count > 1 ||
        Polygons.Any(p => !p.IsInclusion);
}

/// <summary>One rally point as seen by the receiver: where it is, its reference frame,
/// and its altitude in that frame's units.</summary>
public sealed class RallyPointData
{
    /// <summary>
    /// With the Frame and Command defaults, a point given only position and altitude counts as a
    /// relative-altitude rally point.
    /// </summary>
    public double Lat { get; init; }
    public double Lon { get; init; }
    /// <summary>Altitude in <see cref="Frame"/> units — metres ASL, or metres above home for a relative frame.</summary>
    public float Alt { get; init; }
    /// <summary>MAV_FRAME as reported. 3 (RELATIVE_ALT) and 6 (RELATIVE_ALT_INT) mean <see cref="Alt"/> is above home.</summary>
    public byte Frame { get; init; } = 3;
    /// <summary>
    /// Which MAVLink command produced this point; 5100 is MAV_CMD_NAV_RALLY_POINT.
    /// </summary>
    public ushort Command { get; init; } = 5100;

    /// <summary>True when <see cref="Alt"/> is relative to home — MAV_FRAME_GLOBAL_RELATIVE_ALT{,_INT}.</summary>
    public bool IsRelativeAlt => Frame == 3 || Frame == 6;
}
