using System;
using System.Collections.Generic;
using System.Linq;
using GcsX.Services;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using NetTopologySuite.Geometries;
using Brush = Mapsui.Styles.Brush;
using Color = Mapsui.Styles.Color;
using Pen = Mapsui.Styles.Pen;

namespace GcsX.Views;

/// <summary>
/// Trail drawing, the drawing tool's layer and finish step, the vehicle's fence/rally overlay and
/// the ADS-B styles the other MapController pieces use.
/// </summary>
internal sealed partial class MapController
{
    // An aircraft not heard for this long is taken off the map.
    private static readonly TimeSpan AdsbStaleAfter = TimeSpan.FromSeconds(60);
    private static readonly VectorStyle AdsbTrailStyle = new() { Line = new Pen(new Color(255, 179, 0, 140), 1.5) };
    private static readonly Brush AdsbLabelBack = new(new Color(0, 0, 0, 150));

    // Distance between the survey lanes.
    private const double SurveyLaneSpacingMeters = 20;

    /// <summary>
    /// Redraws the whole trail: the oldest TrailFadeLengthMeters fade in segment by segment, the
    /// rest is one solid line that RecordTrailPoint can extend in place.
    /// </summary>
    private void RebuildTrailLayer()
    {
        if (TrailLayer == null) return;
        TrailLayer.Clear();
        _trailSolidFeature = null;
        _trailSolidStartIndex = 0;
        _trailFadeZoneComplete = false;
        if (_trailPoints.Count < 2)
        {
            TrailLayer.DataHasChanged();
            return;
        }

        // Segment i runs from point i-1 to point i; its length is stored on point i.
        double faded = 0;
        int i = 1;
        for (; i < _trailPoints.Count && faded < TrailFadeLengthMeters; i++)
        {
            faded += _trailPoints[i].SegmentMeters;
            int alpha = (int)(TrailBaseAlpha * Math.Min(1.0, faded / TrailFadeLengthMeters));
            var segment = new GeometryFeature(new LineString(new[]
            {
                new Coordinate(_trailPoints[i - 1].X, _trailPoints[i - 1].Y),
                new Coordinate(_trailPoints[i].X, _trailPoints[i].Y),
            }));
            segment.Styles.Add(new VectorStyle { Line = new Pen(new Color(0, 229, 255, alpha), 3) });
            TrailLayer.Add(segment);
        }

        _trailFadeZoneComplete = faded >= TrailFadeLengthMeters;
        _trailSolidStartIndex = i - 1;
        if (_trailPoints.Count - _trailSolidStartIndex >= 2)
        {
            _trailSolidFeature = new GeometryFeature(BuildTrailLineString(_trailSolidStartIndex));
            _trailSolidFeature.Styles.Add(new VectorStyle { Line = new Pen(new Color(0, 229, 255, TrailBaseAlpha), 3) });
            TrailLayer.Add(_trailSolidFeature);
        }
        TrailLayer.DataHasChanged();
    }

    /// <summary>Shows the points drawn so far, joined as an outline (area purposes) or not (rally).</summary>
    private void UpdateSurveyLayer()
    {
        if (SurveyLayer == null) return;
        SurveyLayer.Clear();
        var color = MapColor.Parse(PurposeColor(_drawPurpose));
        var points = _surveyVertices.Select(v => SphericalMercator.FromLonLat(new MPoint(v.lon, v.lat))).ToList();

        if (DrawAsPolygon && points.Count >= 2)
        {
            var coords = points.Select(p => new Coordinate(p.X, p.Y)).ToList();
            if (points.Count >= 3) coords.Add(coords[0]);
            var outline = new GeometryFeature(new LineString(coords.ToArray()));
            outline.Styles.Add(new VectorStyle { Line = new Pen(color, 2) });
            SurveyLayer.Add(outline);
        }
        foreach (var p in points)
        {
            var vertex = new PointFeature(p);
            vertex.Styles.Add(new SymbolStyle { SymbolScale = 0.5, Fill = new Brush(color), Outline = new Pen(Color.White, 1.5) });
            SurveyLayer.Add(vertex);
        }
        SurveyLayer.DataHasChanged();
        _getMap()?.RefreshGraphics();
    }

    /// <summary>Draws the fence and rally points the vehicle reports, once per vehicle link.</summary>
    private void AttachVehicleGeometrySync()
    {
        var service = ViewModel?.MavLinkService;
        if (service == null || ReferenceEquals(service, _geometryHookedService)) return;
        if (_geometryHookedService != null)
        {
            _geometryHookedService.FenceDownloaded -= OnFenceDownloaded;
            _geometryHookedService.RallyPointsDownloaded -= OnRallyPointsDownloaded;
        }
        _geometryHookedService = service;
        service.FenceDownloaded += OnFenceDownloaded;
        service.RallyPointsDownloaded += OnRallyPointsDownloaded;
    }

    private void OnFenceDownloaded(FenceGeometryData fence) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _lastKnownFence = fence;
            if (FenceLayer == null) return;
            FenceLayer.Clear();
            foreach (var polygon in fence.Polygons.Where(p => p.Vertices.Count >= 3))
            {
                var coords = polygon.Vertices.Select(v => ToCoordinate(v.Lat, v.Lon)).ToList();
                coords.Add(coords[0]);
                var feature = new GeometryFeature(new LineString(coords.ToArray()));
                feature.Styles.Add(new VectorStyle { Line = new Pen(MapColor.Parse(polygon.IsInclusion ? "#FF4F5E" : FenceExclusionColor), 2) });
                FenceLayer.Add(feature);
            }
            foreach (var circle in fence.Circles)
            {
                // A circle is drawn as a 64-sided ring around its centre.
                var centre = SphericalMercator.FromLonLat(new MPoint(circle.Lon, circle.Lat));
                // Web-Mercator metres grow by 1/cos(latitude) away from the equator.
                double r = circle.RadiusMeters / Math.Cos(circle.Lat * Math.PI / 180);
                var ring = Enumerable.Range(0, 65)
                    .Select(k => new Coordinate(centre.X + r * Math.Cos(k * Math.PI / 32), centre.Y + r * Math.Sin(k * Math.PI / 32)))
                    .ToArray();
                var feature = new GeometryFeature(new LineString(ring));
                feature.Styles.Add(new VectorStyle { Line = new Pen(MapColor.Parse(circle.IsInclusion ? "#FF4F5E" : FenceExclusionColor), 2) });
                FenceLayer.Add(feature);
            }
            if (fence.ReturnPoint is { } ret)
            {
                var point = new PointFeature(SphericalMercator.FromLonLat(new MPoint(ret.Lon, ret.Lat)));
                point.Styles.Add(new SymbolStyle { SymbolScale = 0.6, Fill = new Brush(MapColor.Parse(FenceReturnPointColor)) });
                FenceLayer.Add(point);
            }
            FenceLayer.DataHasChanged();
            _getMap()?.RefreshGraphics();
        });

    private void OnRallyPointsDownloaded(IReadOnlyList<RallyPointData> rally) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (RallyLayer == null) return;
            RallyLayer.Clear();
            foreach (var p in rally)
            {
                var point = new PointFeature(SphericalMercator.FromLonLat(new MPoint(p.Lon, p.Lat)));
                point.Styles.Add(new SymbolStyle { SymbolScale = 0.6, Fill = new Brush(MapColor.Parse(PurposeColor(DrawPurpose.Rally))) });
                RallyLayer.Add(point);
            }
            RallyLayer.DataHasChanged();
            _getMap()?.RefreshGraphics();
        });

    private static Coordinate ToCoordinate(double lat, double lon)
    {
        var p = SphericalMercator.FromLonLat(new MPoint(lon, lat));
        return new Coordinate(p.X, p.Y);
    }

    /// <summary>
    /// Ends the drawing: a fence area or rally points are written to the vehicle; a survey area
    /// becomes a lawn-mower pattern of plan waypoints.
    /// </summary>
    private async void FinishDrawAsync()
    {
        var vertices = _surveyVertices.ToList();
        var purpose = _drawPurpose;
        _surveyDrawMode = false;
        _surveyVertices.Clear();
        UpdateSurveyLayer();
        if (ViewModel == null || vertices.Count < MinVerticesToFinish) return;

        if (purpose == DrawPurpose.Survey)
        {
            var lanes = SurveyLanes(vertices, SurveyLaneSpacingMeters);
            foreach (var (lat, lon) in lanes)
                ViewModel.Plan.AddWaypointAt(lat, lon);
            ViewModel.PlanStatusText = $"Survey Grid: 경유지 {lanes.Count}개를 추가했습니다.";
            return;
        }

        if (!ViewModel.IsConnected)
        {
            ViewModel.PlanStatusText = $"{PurposeName(purpose)}: 기체에 연결되어 있지 않아 업로드하지 않았습니다.";
            return;
        }
        var points = vertices.Select(v => (Lat: v.lat, Lon: v.lon)).ToList();
        bool ok = purpose == DrawPurpose.Rally
            // Rally points take the vehicle's return altitude, as a rally point stands in for home.
            ? await ViewModel.MavLinkService.UploadRallyPointsAsync(points, ViewModel.Parameters.TryGetValue("RTL_ALT", out var rtlCm) ? rtlCm / 100f : 0f)
            : await ViewModel.MavLinkService.UploadFencePolygonAsync(points);
        ViewModel.PlanStatusText = ok
            ? $"{PurposeName(purpose)} 업로드 완료 ({points.Count}점)."
            : $"{PurposeName(purpose)} 업로드 실패.";
    }

    /// <summary>
    /// East-west lanes spacing metres apart across the polygon, each clipped to the polygon and
    /// flown in alternating directions. Returns the lane end points in flight order.
    /// </summary>
    private static List<(double lat, double lon)> SurveyLanes(IReadOnlyList<(double lat, double lon)> polygon, double spacing)
    {
        var pts = polygon.Select(v => SphericalMercator.FromLonLat(new MPoint(v.lon, v.lat))).ToList();
        double lat0 = polygon.Average(v => v.lat);
        // Spacing in Web-Mercator units at the polygon's latitude.
        double step = spacing / Math.Cos(lat0 * Math.PI / 180);
        double minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
        var result = new List<(double lat, double lon)>();
        bool leftToRight = true;
        for (double y = minY + step / 2; y < maxY; y += step)
        {
            // Where the lane crosses the polygon's edges; the outermost pair bounds the lane.
            var xs = new List<double>();
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                if ((a.Y <= y && b.Y > y) || (b.Y <= y && a.Y > y))
                    xs.Add(a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            if (xs.Count < 2) continue;
            double x1 = xs.Min(), x2 = xs.Max();
            var start = SphericalMercator.ToLonLat(new MPoint(leftToRight ? x1 : x2, y));
            var end = SphericalMercator.ToLonLat(new MPoint(leftToRight ? x2 : x1, y));
            result.Add((start.Y, start.X));
            result.Add((end.Y, end.X));
            leftToRight = !leftToRight;
        }
        return result;
    }
}
