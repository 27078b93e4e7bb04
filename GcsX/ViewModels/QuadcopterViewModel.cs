/*
 * Holds immutable position data: a value-type geo sample with time and altitude, and a numbered
 * log waypoint.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace GcsX.ViewModels
{
    public readonly record struct GeoPoint(double Lat, double Lon, double TimeS, double AltM) : IEquatable<GeoPoint>
    {
        public double Lat { get; init; } = Lat;
        public double Lon { get; init; } = Lon;
        public double TimeS { get; init; } = TimeS;
        public double AltM { get; init; } = AltM;
    }

    /// <summary>
    /// As a class rather than a record, two waypoints with equal values still compare unequal
    /// unless they are the same instance.
    /// </summary>
    public sealed class LogWaypoint
    {
        public int Seq { get; init; }
        public double Lat { get; init; }
        public double Lon { get; init; }
        public double Alt { get; init; }
    }
}
