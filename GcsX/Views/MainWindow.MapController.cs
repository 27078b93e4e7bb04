/*
 * Keeps the map's overlay layers in step with the view model: waypoint pins and the path between
 * them, a profile hover marker, the drone marker with its fading trail, the home marker, and a
 * drawing tool for survey areas, geofences and rally points. Each update method clears or patches
 * its own WritableLayer, calls DataHasChanged, and asks the map returned by _getMap to redraw. The
 * drone and home markers cache their last position, viewport resolution and style, so a repeat
 * call with unchanged values returns early. While _surveyDrawMode is set, clicked vertices collect
 * in _surveyVertices. Finishing either appends survey waypoints to the mission or uploads a fence
 * polygon or rally points through MavLinkService, whose download events redraw the fence and rally
 * layers.
 */
#nullable enable
using System;
using GcsX.Models;
using GcsX.Services;
using GcsX.ViewModels;
using NetTopologySuite.Geometries;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.UI.Avalonia;
using BruTile.Predefined;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using GcsX.Models;
using SkiaSharp;
using Pen = Mapsui.Styles.Pen;

namespace GcsX.Views;

/// <summary>
/// 지도 오버레이(드론 마커/비행 경로/홈/웨이포인트)와 드로잉 도구(구역 그리기) 담당.
/// </summary>
internal sealed partial class MapController
{
    /// <summary>
    /// Reconciles _subscribedWaypoints with the view model's current Waypoints. One RemoveWhere
    /// pass unhooks and drops items that are no longer present. The foreach then hooks only new
    /// items, because HashSet.Add returns false for an item already held. An existing waypoint is
    /// therefore never subscribed twice, so each edit raises one redraw. With no view model or no
    /// collection, every subscription is released.
    /// </summary>
    private void SyncWaypointSubscriptions()
    {
        var wps = _viewModel?.Waypoints;
        if (wps == null)
        {
            UnsubscribeAllWaypoints();
            return;
        }

        // The set gives constant-time membership checks, so the reconcile costs about n steps
        // rather than n squared.
        var liveSet = new HashSet<WaypointItem>(wps);
        _subscribedWaypoints.RemoveWhere(wp =>
        {
            if (liveSet.Contains(wp)) return false;
            wp.PropertyChanged -= OnWaypointItemPropertyChanged;
            return true;
        });
        foreach (var wp in wps)
        {
            if (_subscribedWaypoints.Add(wp))
                wp.PropertyChanged += OnWaypointItemPropertyChanged;
        }
    }

    /// <summary>
    /// Unhooks every tracked item before clearing the set, so removed waypoints no longer reach
    /// this controller through their PropertyChanged event.
    /// </summary>
    private void UnsubscribeAllWaypoints()
    {
        foreach (var wp in _subscribedWaypoints)
            wp.PropertyChanged -= OnWaypointItemPropertyChanged;
        _subscribedWaypoints.Clear();
    }

    /// <summary>
    /// Only position, altitude, sequence and command change what is drawn. Other property names are
    /// ignored, so unrelated edits do not rebuild the layer.
    /// </summary>
    private void OnWaypointItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Latitude" || e.PropertyName == "Longitude"
            || e.PropertyName == "Altitude" || e.PropertyName == "Sequence" || e.PropertyName == "Command")
        {
            // 웨이포인트 지표 재계산은 Latitude/Longitude/Altitude 변경일 때만 — Sequence/Command 변경은 지도만 갱신.
            if (e.PropertyName == "Latitude" || e.PropertyName == "Longitude" || e.PropertyName == "Altitude")
                _viewModel?.RecalculateWaypointMetrics();
            UpdateWaypointsLayer();
        }
    }

    /// <summary>
    /// Rebuilds both waypoint layers from scratch. Each map waypoint becomes one point feature
    /// whose styles stack in order: an optional white highlight ring, an optional active ring, the
    /// filled pin, then the label, with later styles drawn over earlier ones. ROI waypoints get a
    /// marker but no path vertex, so the path joins only non-ROI waypoints, in collection order.
    /// </summary>
    public void UpdateWaypointsLayer()
    {
        if (ViewModel == null || WaypointsLayer == null) return;

        WaypointsLayer.Clear();
        WaypointPathLayer?.Clear();
        var pathPoints = new List<MPoint>();

        foreach (var wp in ViewModel.Waypoints)
        {
            // Items whose IsMapWaypoint is false get no marker and add no path vertex.
            if (wp.IsMapWaypoint)
            {
                bool isRoiWp = string.Equals(wp.Command, "DO_SET_ROI", StringComparison.OrdinalIgnoreCase);

                // Layers work in spherical Mercator metres, so longitude and latitude are
                // projected here; MPoint takes longitude as X first.
                var spherical = SphericalMercator.FromLonLat(new MPoint(wp.Longitude, wp.Latitude));
                if (!isRoiWp) pathPoints.Add(spherical);
                var point = new PointFeature(spherical);
                // The WaypointItem is stored on the feature under the "wp" key, so a feature
                // picked from this layer leads back to its waypoint.
                point["wp"] = wp;

                // A pin is highlighted while it is being dragged, or while drag is armed and the
                // pointer hovers over it.
                bool isHighlighted = ReferenceEquals(wp, _draggingWp)
                    || (_dragArmed && ReferenceEquals(wp, _hoverWp));

                if (isHighlighted)
                {
                    // 드래그 중이거나 호버 중인 웨이포인트 강조(하이라이트)
                    var highlightStyle = new SymbolStyle
                    {
                        SymbolScale = isRoiWp ? 1.45 : 1.25,
                        SymbolType = isRoiWp ? SymbolType.Triangle : SymbolType.Ellipse,
                        Fill = null,
                        Outline = new Pen(MapColor.Parse("#FFFFFF"), 3)
                    };
                    point.Styles.Add(highlightStyle);
                }

                // A current sequence of zero or less means no mission item is active, so nothing
                // is marked active or past. Example: with current sequence 3, waypoint 3 is active
                // and waypoints 1 and 2 are past. ROI items are never either.
                int currentWounSeq = ViewModel.CurrentMissionSeq;
                bool isActiveWp = !isRoiWp && currentWounSeq > 0 && wp.Sequence == currentWounSeq;
                bool isPastWp = !isRoiWp && currentWounSeq > 0 && wp.Sequence < currentWounSeq;

                if (isActiveWp)
                {
                    var activeRingStyle = new SymbolStyle
                    {
                        SymbolScale = 1.35,
                        SymbolType = SymbolType.Ellipse,
                        Fill = null,
                        Outline = new Pen(MapColor.Parse("#FFB454"), 3)
                    };
                    point.Styles.Add(activeRingStyle);
                }

                // DO_SET_ROI(ROI) 웨이포인트는 붉은 삼각형(Triangle), 일반 비행 WP는 청록색 원(Ellipse),
                // 지나간 WP는 반투명 원, 현재 WP는 호박색 원으로 표시.
                var markerColor = isRoiWp ? MapColor.Parse("#FF4F5E")
                    : (isActiveWp ? MapColor.Parse("#FFB454")
                    : (isPastWp ? new Color(0, 255, 194, 80) : MapColor.Parse("#00FFC2")));
                // Outline precedence: the highlight colour beats the translucent past grey, which
                // beats black.
                var outlineColor = isHighlighted ? MapColor.Parse("#00E5FF")
                    : (isPastWp ? new Color(120, 120, 130, 140) : Color.Black);

                var pinStyle = new SymbolStyle
                {
                    SymbolScale = isRoiWp ? 1.0 : 0.8,
                    SymbolType = isRoiWp ? SymbolType.Triangle : SymbolType.Ellipse,
                    Fill = new Brush(markerColor),
                    Outline = new Pen(outlineColor, isHighlighted ? 3 : 2)
                };
                point.Styles.Add(pinStyle);

                // ROI pins show the text "ROI" instead of a number, in a smaller white font on the
                // red triangle.
                var labelStyle = new LabelStyle
                {
                    Text = isRoiWp ? "ROI" : wp.Sequence.ToString(),
                    ForeColor = isRoiWp ? Mapsui.Styles.Color.White : Mapsui.Styles.Color.Black,
                    Font = new Font { Size = isRoiWp ? 8 : 10, Bold = true },
                    HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center,
                    VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Center
                };
                point.Styles.Add(labelStyle);

                WaypointsLayer.Add(point);
            }
        }

        // A polyline needs two vertices. With one or none, the path layer stays empty after the
        // Clear above.
        if (pathPoints.Count > 1 && WaypointPathLayer != null)
        {
            var lineString = new LineString(pathPoints.Select(p => new Coordinate(p.X, p.Y)).ToArray());
            // Both styles draw the same line: the 4-pixel black pen goes first and shows as an
            // outline around the 2-pixel orange pen drawn on top.
            var lineFeature = new GeometryFeature(lineString);
            
            // 뒷면 외곽선 (Outer Dark Outline)
            lineFeature.Styles.Add(new VectorStyle
            {
                Line = new Pen(Mapsui.Styles.Color.Black, 4),
            });
            
            // 앞면 본선 (Center Orange Path)
            lineFeature.Styles.Add(new VectorStyle
            {
                Line = new Pen(MapColor.Parse("#FFB454"), 2),
            });
            
            WaypointPathLayer.Add(lineFeature);
            WaypointPathLayer.DataHasChanged();
        }

        // Flagged on every call, because the Clear above ran even when no pins were added back.
        WaypointsLayer.DataHasChanged();
        _getMap()?.RefreshGraphics();
    }

    /// <summary>
    /// Shows one marker at the position hovered in the elevation profile, or none when either
    /// coordinate is null. The layer is cleared in both cases, so at most one hover marker exists.
    /// </summary>
    public void UpdateProfileHoverMarker(double? lat, double? lon)
    {
        if (TargetLayer == null) return;
        TargetLayer.Clear();
        if (lat != null && lon != null)
        {
            var point = new PointFeature(SphericalMercator.FromLonLat(lon.Value, lat.Value));
            var orangeCircleStyle = new SymbolStyle
            {
                SymbolScale = 0.85,
                SymbolType = SymbolType.Ellipse,
                Fill = new Brush(Mapsui.Styles.Color.FromArgb(90, 255, 180, 84)),
                Outline = new Pen(MapColor.Parse("#FFB454"), 2.5)
            };
            point.Styles.Add(orangeCircleStyle);

            var centerDotStyle = new SymbolStyle
            {
                SymbolScale = 0.25,
                SymbolType = SymbolType.Ellipse,
                Fill = new Brush(MapColor.Parse("#FFFFFF"))
            };
            point.Styles.Add(centerDotStyle);

            TargetLayer.Add(point);
        }
        TargetLayer.DataHasChanged();
        _getMap()?.RefreshGraphics();
    }

    /// <summary>
    /// 비행 경로(트레일) 전용 레이어. 드론 마커 레이어와 분리해 초기화 시 Clear 한 번으로 정리할 수 있게 함.
    /// </summary>
    public WritableLayer? TrailLayer { get; private set; }

    /// <summary>드론 마커/트레일/홈 마커 상태 초기화.</summary>
    public void ResetDroneState()
    {
        // With these flags cleared, the next valid drone fix centres the map once more and takes
        // the first-render refresh path again.
        _hasCenteredOnDroneOnce = false;
        _droneMarkerRendered = false;
        ClearTrail();
        ClearHomeMarker();
    }

    /// <summary>
    /// A data refresh makes the map load and render a newly assigned SVG image. When the argument
    /// is false, nothing happens.
    /// </summary>
    private void FetchMarkerImageIfChanged(bool imageSourceChanged)
    {
        if (imageSourceChanged)
            _getMap()?.RefreshData(ChangeType.Discrete);
    }

    /// <summary>
    /// Places, rotates and restyles the drone marker from the view model's position, yaw, armed and
    /// live-state flags. A position of exactly 0,0 counts as no fix and removes the marker, its
    /// caches and the trail. Otherwise the call returns early when position, yaw, armed state,
    /// connected state and viewport resolution all match the last call. If they differ, it records
    /// a trail point, may move the camera, rebuilds or rotates the cached style, and updates the
    /// one drone feature.
    /// </summary>
    public void UpdateDroneMarker()
    {
        var vm = ViewModel;
        if (vm == null) return;

        var map = _getMap();
        double lat = vm.DroneLatitude;
        double lon = vm.DroneLongitude;
        double yaw = vm.AttitudeYaw;

        // Both coordinates must be zero. A fix exactly on the equator or on the prime meridian
        // alone is still drawn.
        if (lat == 0 && lon == 0)
        {
            // 위치 없음 — 마커와 캐시, 트레일을 모두 비움
            if (_droneFeature != null)
            {
                // This only runs when a marker exists, so repeated no-fix updates do no work.
                // Resetting every cache forces a full style rebuild once a fix returns.
                DroneLayer.Clear();
                _droneFeature = null;
                _cachedSvg = null;
                _cachedIsArmed = null;
                _cachedIsConnected = null;
                _cachedDroneStyle = null;
                _lastLat = null;
                _lastLon = null;
                _lastYaw = null;
                DroneLayer.DataHasChanged();
                ClearTrail();
            }
            return;
        }

        bool isArmed = vm.IsArmed;
        // Resolution falls back to 0 while no navigator exists. A zoom change counts as a change
        // even when the drone has not moved, so the marker is redrawn at the new scale.
        double resolution = map?.Map?.Navigator?.Viewport.Resolution ?? 0;
        bool resolutionChanged = _lastResolution != resolution;

        if (_droneFeature != null
            && _lastLat == lat && _lastLon == lon && _lastYaw == yaw
            && _cachedIsArmed == isArmed && _cachedIsConnected == vm.HasLiveVehicleState
            && !resolutionChanged)
            return;

        var (x, y) = SphericalMercator.FromLonLat(lon, lat);
        if (map == null) map = _getMap();

        // The trail grows only on calls that got past the unchanged-state check, and before the
        // camera and style work.
        RecordTrailPoint(lat, lon, x, y);

        bool isPlanView = ViewModel?.IsPlanView ?? false;
        // In plan view, drone updates never move the camera.
        if (map?.Map?.Navigator != null && !isPlanView)
        {
            bool autoCenter = _isAutoCenterEnabled();
            // The first fix after a reset jumps straight to the drone with a duration of -1. Later
            // fixes move the camera only when auto-centre is enabled.
            if (!_hasCenteredOnDroneOnce)
            {
                _hasCenteredOnDroneOnce = true;
                map.Map.Navigator.CenterOn(new MPoint(x, y), -1);
            }
            else if (autoCenter)
            {
                // 사용자가 지도를 만진 직후에는 자동 카메라 이동을 멈춤
                if ((DateTime.UtcNow - _lastUserInteractionTime).TotalSeconds >= 10)
                {
                    // Ten seconds after the last user interaction, the view recentres with a 1000
                    // ms animation, but only when the drone is within 10% of an edge. Example: on
                    // an 800×600 viewport the margins are 80 and 60 px, so a drone at screen X 750
                    // (past 720) is recentred.
                    var viewport = map.Map.Navigator.Viewport;
                    var screen = viewport.WorldToScreen(x, y);
                    double width = viewport.Width;
                    double height = viewport.Height;
                    double marginX = width * 0.1;
                    double marginY = height * 0.1;
                    // 드론이 화면 가장자리 10% 안으로 들어가면 다시 가운데로
                    if (screen.X < marginX || screen.X > width - marginX || screen.Y < marginY || screen.Y > height - marginY)
                        map.Map.Navigator.CenterOn(new MPoint(x, y), 1000);
                }
            }
        }

        bool isConnected = vm.HasLiveVehicleState;
        // The SVG and its style are rebuilt only when the armed or connected state changes, or
        // when no style is cached. Otherwise only the rotation of the existing style object
        // changes.
        bool styleChanged = _cachedSvg == null
            || _cachedIsArmed != isArmed
            || _cachedIsConnected != isConnected
            || _cachedDroneStyle == null;

        if (styleChanged)
        {
            _cachedIsArmed = isArmed;
            _cachedIsConnected = isConnected;
            // Armed state sets the outline colour and width; connected state sets the two gradient
            // colours of the triangle.
            string strokeColor = isArmed ? "#FF0000" : "#FFFFFF";
            double strokeWidth = isArmed ? 12 : 6;
            string gradTop = isConnected ? "#00E5FF" : "#FF6B6B";
            string gradBottom = isConnected ? "#0086FF" : "#C62828";
            _cachedSvg = "svg-content://<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 160\" width=\"30\" height=\"48\">\n"
                + "  <defs>\n"
                + "    <linearGradient id=\"grad\" x1=\"0%\" y1=\"0%\" x2=\"0%\" y2=\"100%\">\n"
                + $"      <stop offset=\"0%\" stop-color=\"{gradTop}\" />\n"
                + $"      <stop offset=\"100%\" stop-color=\"{gradBottom}\" />\n"
                + "    </linearGradient>\n"
                + "  </defs>\n"
                + $"  <path d=\"M 12.5 140 L 50 20 L 87.5 140 Z\" fill=\"url(#grad)\" stroke=\"{strokeColor}\" stroke-width=\"{strokeWidth:F1}\" stroke-linejoin=\"round\" stroke-linecap=\"round\" />\n"
                + "</svg>";
            // RotateWithMap turns the symbol together with the map, so the yaw stays relative to
            // north when the map is rotated.
            _cachedDroneStyle = new ImageStyle
            {
                Image = _cachedSvg,
                SymbolScale = 1.5,
                SymbolRotation = yaw,
                RotateWithMap = true
            };
        }
        else
        {
            // Changing the cached instance in place works because that same object sits in the
            // feature's Styles list.
            _cachedDroneStyle!.SymbolRotation = yaw;
        }

        if (_droneFeature == null)
        {
            _droneFeature = new PointFeature(new MPoint(x, y));
            _droneFeature.Styles.Add(_cachedDroneStyle);
            DroneLayer.Add(_droneFeature);
        }
        else
        {
            // The existing feature's point moves in place, so the layer keeps a single drone
            // feature.
            _droneFeature.Point.X = x;
            _droneFeature.Point.Y = y;
            if (styleChanged)
            {
                _droneFeature.Styles.Clear();
                _droneFeature.Styles.Add(_cachedDroneStyle);
            }
        }

        _lastLat = lat;
        _lastLon = lon;
        _lastYaw = yaw;
        _lastResolution = resolution;
        DroneLayer.DataHasChanged();

        // Captured before the flag is set, so only the first successful render after a reset
        // counts as first.
        bool firstRender = !_droneMarkerRendered;
        _droneMarkerRendered = true;
        if (map != null)
        {
            // Redraws are throttled. They always happen on the first render or after a zoom
            // change; otherwise they wait until 1.5 seconds have passed since the last user
            // interaction, so marker updates do not redraw during panning.
            if (firstRender || resolutionChanged || (DateTime.UtcNow - _lastUserInteractionTime).TotalSeconds >= 1.5)
            {
                FetchMarkerImageIfChanged(true);
                map.RefreshGraphics();
                // On the first render only, one more redraw is scheduled 150 ms later.
                if (firstRender)
                    DispatcherTimer.RunOnce(() => _getMap()?.RefreshGraphics(), TimeSpan.FromMilliseconds(150));
            }
        }

        // _lastIsArmed is tracked apart from _cachedIsArmed, so every arm or disarm schedules two
        // more redraws, at 50 and 200 ms, on top of any immediate one.
        bool armedChanged = _lastIsArmed != isArmed;
        _lastIsArmed = isArmed;
        if (armedChanged)
        {
            DispatcherTimer.RunOnce(() => _getMap()?.RefreshGraphics(), TimeSpan.FromMilliseconds(50));
            DispatcherTimer.RunOnce(() => _getMap()?.RefreshGraphics(), TimeSpan.FromMilliseconds(200));
        }
    }

    /// <summary>
    /// Returns at once when no home marker exists. Otherwise it drops the feature and every home
    /// cache, so the next UpdateHomeMarker builds them again.
    /// </summary>
    private void ClearHomeMarker()
    {
        if (_homeFeature == null) return;

        HomeLayer?.Clear();
        _homeFeature = null;
        _cachedHomeSvg = null;
        _cachedHomeStyle = null;
        _lastHomeLat = null;
        _lastHomeLon = null;
        _lastHomeResolution = null;
        HomeLayer?.DataHasChanged();
        _getMap()?.RefreshGraphics();
    }

    /// <summary>
    /// Works like the drone marker, but simpler. A home position of 0,0 clears the marker, and an
    /// unchanged position and resolution return early. The style has no state-dependent colours, so
    /// it is built once and reused across moves.
    /// </summary>
    public void UpdateHomeMarker()
    {
        var vm = ViewModel;
        if (vm == null || HomeLayer == null) return;

        double lat = vm.HomeLatitude;
        double lon = vm.HomeLongitude;
        if (lat == 0 && lon == 0)
        {
            ClearHomeMarker();
            return;
        }

        var map = _getMap();
        double resolution = map?.Map?.Navigator?.Viewport.Resolution ?? 0;
        bool resolutionChanged = _lastHomeResolution != resolution;

        if (_homeFeature != null && _lastHomeLat == lat && _lastHomeLon == lon && !resolutionChanged)
            return;

        var (x, y) = SphericalMercator.FromLonLat(lon, lat);
        // Captured before the style is built, so the image refresh after DataHasChanged runs only
        // on the call that first assigns the SVG.
        bool styleCreated = _cachedHomeStyle == null;
        if (_cachedHomeStyle == null)
        {
            _cachedHomeSvg = "svg-content://<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\" width=\"32\" height=\"32\">\n"
                + "  <defs>\n"
                + "    <linearGradient id=\"homeGrad\" x1=\"0%\" y1=\"0%\" x2=\"100%\" y2=\"100%\">\n"
                + "      <stop offset=\"0%\" stop-color=\"#34D399\" />\n"
                + "      <stop offset=\"100%\" stop-color=\"#059669\" />\n"
                + "    </linearGradient>\n"
                + "  </defs>\n"
                + "  <circle cx=\"50\" cy=\"50\" r=\"45\" fill=\"url(#homeGrad)\" stroke=\"#FFFFFF\" stroke-width=\"6\" />\n"
                + "  <path d=\"M 50 25 L 25 45 L 35 45 L 35 75 L 45 75 L 45 60 L 55 60 L 55 75 L 65 75 L 65 45 L 75 45 Z\" fill=\"#FFFFFF\" />\n"
                + "</svg>";
            _cachedHomeStyle = new ImageStyle
            {
                Image = _cachedHomeSvg,
                SymbolScale = 1,
                RotateWithMap = true
            };
        }

        if (_homeFeature == null)
        {
            _homeFeature = new PointFeature(new MPoint(x, y));
            _homeFeature.Styles.Add(_cachedHomeStyle);
            HomeLayer.Add(_homeFeature);
        }
        else
        {
            _homeFeature.Point.X = x;
            _homeFeature.Point.Y = y;
        }

        _lastHomeLat = lat;
        _lastHomeLon = lon;
        _lastHomeResolution = resolution;
        HomeLayer.DataHasChanged();
        FetchMarkerImageIfChanged(styleCreated);

        var refreshMap = _getMap();
        if (refreshMap != null)
        {
            // Uses the same throttle as the drone marker: redraw at once after a zoom change,
            // otherwise only 1.5 seconds after the last user interaction.
            if (resolutionChanged || (DateTime.UtcNow - _lastUserInteractionTime).TotalSeconds >= 1.5)
                refreshMap.RefreshGraphics();
        }
    }

    /// <summary>
    /// Empties the trail and its fade state. The NaN last coordinates are never measured, because
    /// RecordTrailPoint computes a distance only when points exist.
    /// </summary>
    private void ClearTrail()
    {
        _trailPoints.Clear();
        _trailTotalMeters = 0;
        _trailLastLat = double.NaN;
        _trailLastLon = double.NaN;
        _trailSolidFeature = null;
        _trailSolidStartIndex = 0;
        _trailFadeZoneComplete = false;
        if (TrailLayer != null)
        {
            TrailLayer.Clear();
            TrailLayer.DataHasChanged();
        }
    }

    /// <summary>리플레이 위치를 되돌렸을 때 그 시점 이후에 기록된 트레일 지점을 잘라냄.</summary>
    public void TruncateTrailTo(double replayTimeSeconds)
    {
        // Walks back from the end while points are newer than the target, which relies on TimeS
        // growing along the list. Example: times 1, 2, 3, 4 with target 2.5 keep two points.
        // Keeping one point or none clears the trail, because a line needs two. Points recorded
        // outside replay carry double.MaxValue, so any truncation removes them.
        if (_trailPoints.Count == 0) return;

        int keepCount = _trailPoints.Count;
        while (keepCount > 0 && _trailPoints[keepCount - 1].TimeS > replayTimeSeconds)
            keepCount--;

        if (keepCount == _trailPoints.Count) return;
        if (keepCount <= 1)
        {
            ClearTrail();
            return;
        }

        _trailPoints.RemoveRange(keepCount, _trailPoints.Count - keepCount);
        _trailTotalMeters = 0;
        // Each SegmentMeters is the distance from the point before, so the sum starts at index 1.
        // The first point's segment is zero anyway.
        for (int i = 1; i < _trailPoints.Count; i++)
            _trailTotalMeters += _trailPoints[i].SegmentMeters;
        _trailLastLat = _trailPoints[_trailPoints.Count - 1].Lat;
        _trailLastLon = _trailPoints[_trailPoints.Count - 1].Lon;
        _trailSolidFeature = null;
        _trailSolidStartIndex = 0;
        _trailFadeZoneComplete = false;
        RebuildTrailLayer();
    }

    /// <summary>
    /// Adds a projected point unless it lies within TrailMinPointSpacingMeters of the last recorded
    /// one. It then trims from the oldest end until the total length fits TrailMaxLengthMeters.
    /// When nothing was trimmed and the fade zone is full, only the solid line's geometry is
    /// replaced. Otherwise the fade segments have shifted with the trail's start, so the whole
    /// layer is rebuilt.
    /// </summary>
    private void RecordTrailPoint(double lat, double lon, double x, double y)
    {
        if (TrailLayer == null) return;

        double segmentMeters = 0;
        if (_trailPoints.Count > 0)
        {
            segmentMeters = HaversineMeters(_trailLastLat, _trailLastLon, lat, lon);
            if (segmentMeters < TrailMinPointSpacingMeters) return; // 2m 미만 이동은 기록하지 않음
        }

        // Outside replay the time is double.MaxValue, so TruncateTrailTo treats such points as
        // later than any replay position.
        double timeS = ViewModel != null && ViewModel.Replay.IsActive ? ViewModel.Replay.PositionSeconds : double.MaxValue;
        _trailPoints.Add(new TrailPoint(x, y, segmentMeters, timeS, lat, lon));
        _trailTotalMeters += segmentMeters;
        _trailLastLat = lat;
        _trailLastLon = lon;

        // 최대 길이를 넘으면 가장 오래된 지점부터 잘라냄
        bool trimmed = false;
        // Removing point 0 drops the segment that ended at point 1, so point 1's length is
        // subtracted, and the new first point gets zero since nothing precedes it. Example:
        // segments [0,5,7,4] total 16 against a 12 m limit; subtracting 5 leaves 11 and segments
        // [0,7,4]. At least two points always stay.
        while (_trailTotalMeters > TrailMaxLengthMeters && _trailPoints.Count > 2)
        {
            _trailTotalMeters -= _trailPoints[1].SegmentMeters;
            _trailPoints.RemoveAt(0);
            _trailPoints[0] = _trailPoints[0] with { SegmentMeters = 0 };
            trimmed = true;
        }

        if (!trimmed && _trailFadeZoneComplete && _trailSolidFeature != null)
        {
            _trailSolidFeature.Geometry = BuildTrailLineString(_trailSolidStartIndex);
            TrailLayer.DataHasChanged();
            return;
        }

        RebuildTrailLayer();
    }

    /// <summary>
    /// Copies points from startIndex up to, but not including, endIndex, clamped to the point
    /// count. Example: (2, 4) yields the one segment between points 2 and 3.
    /// </summary>
    private LineString BuildTrailLineString(int startIndex, int endIndex = int.MaxValue)
    {
        endIndex = Math.Min(endIndex, _trailPoints.Count);
        var coords = new Coordinate[endIndex - startIndex];
        for (int i = startIndex; i < endIndex; i++)
            coords[i - startIndex] = new Coordinate(_trailPoints[i].X, _trailPoints[i].Y);
        return new LineString(coords);
    }

    /// <summary>
    /// Redraws the whole trail. The oldest TrailFadeLengthMeters are drawn segment by segment with
    /// alpha rising from 0 to TrailBaseAlpha; the rest is one solid line from _trailSolidStartIndex,
    /// which RecordTrailPoint extends in place once the fade zone is complete.
    /// </summary>
    private void RebuildTrailLayer()
    {
        // Each fade segment's alpha scales with the distance walked so far. Example: a segment
        // ending halfway through TrailFadeLengthMeters gets half of TrailBaseAlpha. The loop stops
        // after the segment that reaches the fade length.
        if (TrailLayer == null) return;
        TrailLayer.Clear();
        _trailSolidFeature = null;
        double along = 0;
        int i = 1;
        for (; i < _trailPoints.Count && along < TrailFadeLengthMeters; i++)
        {
            along += _trailPoints[i].SegmentMeters;
            var segment = new GeometryFeature(BuildTrailLineString(i - 1, i + 1));
            segment.Styles.Add(TrailStyle((int)(TrailBaseAlpha * Math.Min(1.0, along / TrailFadeLengthMeters))));
            TrailLayer.Add(segment);
        }
        // A trail shorter than the fade length leaves this false. Every segment is then a fade
        // segment and the solid start is the last point, so no solid feature is added and the next
        // point triggers another rebuild.
        _trailFadeZoneComplete = along >= TrailFadeLengthMeters;
        // The solid line starts at the last fade segment's end point, which both share, so the
        // drawn trail has no gap.
        _trailSolidStartIndex = i - 1;
        // The solid line needs two points; until then the next point goes through a rebuild.
        if (_trailPoints.Count - _trailSolidStartIndex >= 2)
        {
            _trailSolidFeature = new GeometryFeature(BuildTrailLineString(_trailSolidStartIndex));
            _trailSolidFeature.Styles.Add(TrailStyle(TrailBaseAlpha));
            TrailLayer.Add(_trailSolidFeature);
        }
        TrailLayer.DataHasChanged();
    }

    // The trail uses the connected drone marker's cyan.
    private static VectorStyle TrailStyle(int alpha) => new() { Line = new Pen(new Color(0, 229, 255, alpha), 3) };

    /// <summary>
    /// Great-circle distance on a sphere with a mean radius of 6,371 km, using the haversine
    /// formula in its atan2 form. Example: 0.001° of latitude is about 1.745e-5 rad, or roughly 111
    /// m.
    /// </summary>
    private static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
    {
        const double EarthRadiusMeters = 6371000.0;
        double dLat = (lat2 - lat1) * Math.PI / 180;
        double dLon = (lon2 - lon1) * Math.PI / 180;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * EarthRadiusMeters * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    /// <summary>
    /// Holds the shape being drawn: its vertices, plus its outline when drawing a polygon.
    /// </summary>
    public WritableLayer? SurveyLayer { get; private set; }

    // 지오펜스 / 랠리 포인트 레이어
    public WritableLayer? FenceLayer { get; private set; }
    public WritableLayer? RallyLayer { get; private set; }

    /// <summary>
    /// Any purpose other than FenceInclusion and Rally is labelled Survey Grid; PurposeColor falls
    /// back the same way.
    /// </summary>
    private static string PurposeName(DrawPurpose p) => p switch
    {
        DrawPurpose.FenceInclusion => "지오펜스",
        DrawPurpose.Rally => "랠리 포인트",
        _ => "Survey Grid"
    };

    /// <summary>목적별 표시 색상 hex (Survey=#FFB454 / Fence=#FF4F5E / Rally=#34D399)</summary>
    private static string PurposeColor(DrawPurpose p) => p switch
    {
        DrawPurpose.FenceInclusion => "#FF4F5E",
        DrawPurpose.Rally => "#34D399",
        _ => "#FFB454"
    };

    /// <summary>지오펜스/Survey 는 폴리곤(3점↑ 완료), 랠리는 포인트(1점↑ 완료) 형태로 그림.</summary>
    private bool DrawAsPolygon => _drawPurpose != DrawPurpose.Rally;
    /// <summary>
    /// Rally points can be finished after one click; polygons need three vertices.
    /// </summary>
    private int MinVerticesToFinish => _drawPurpose == DrawPurpose.Rally ? 1 : 3;

    /// <summary>Survey 목적으로 구역 그리기를 시작하는 진입점.</summary>
    public void StartPolygonDrawForSurvey()
    {
        StartPolygonDraw(DrawPurpose.Survey);
    }

    /// <summary>
    /// Download events are hooked first, so a fence read while drawing updates _lastKnownFence
    /// before any upload check. The purpose is set before UpdateSurveyLayer, so the emptied layer
    /// uses the new purpose.
    /// </summary>
    private void StartPolygonDraw(DrawPurpose purpose)
    {
        AttachVehicleGeometrySync();
        _drawPurpose = purpose;
        _surveyVertices.Clear();
        _surveyDrawMode = true;
        UpdateSurveyLayer(); // 지금까지 추가한 임시 꼭짓점 핀도 비움
        if (ViewModel != null) ViewModel.PlanStatusText = purpose == DrawPurpose.Rally
            ? "랠리 포인트: 지도를 클릭해 포인트를 추가하세요. 우클릭 메뉴로 업로드/취소."
            : $"{PurposeName(purpose)}: 지도를 클릭해 영역 꼭짓점을 추가하세요 (3점 이상). 우클릭 메뉴로 완료/취소.";
    }

    /// <summary>그리기 취소 — 지금 그린 구역 포기(저장하지 않음, 임시 꼭짓점 핀만 비움).</summary>
    private void CancelSurveyDraw()
    {
        // _drawPurpose stays set, so the status text names what was cancelled.
        _surveyDrawMode = false;
        _surveyVertices.Clear();
        UpdateSurveyLayer();
        if (ViewModel != null) ViewModel.PlanStatusText = $"{PurposeName(_drawPurpose)} 그리기를 취소했습니다.";
    }

    /// <summary>마지막 꼭짓점 취소(Undo).</summary>
    private void UndoSurveyVertex()
    {
        // Does nothing on an empty list. It neither leaves draw mode nor changes the status text.
        if (_surveyVertices.Count > 0)
        {
            _surveyVertices.RemoveAt(_surveyVertices.Count - 1);
            UpdateSurveyLayer();
        }
    }

    /// <summary>지금 그리는 목적에 맞게 꼭짓점/포인트 추가.</summary>
    private void AddSurveyVertex(double lat, double lon)
    {
        // Duplicate clicks are kept as separate vertices.
        _surveyVertices.Add((lat, lon));
        UpdateSurveyLayer();
        if (ViewModel != null) ViewModel.PlanStatusText = $"{PurposeName(_drawPurpose)}: 포인트 {_surveyVertices.Count}개. 우클릭 메뉴로 완료.";
    }

    // Survey grid lines are this far apart; survey waypoints and rally points go this high above home.
    private const double SurveyLineSpacingMeters = 20;
    private const double DrawAltitudeMeters = 50;

    /// <summary>그리기 완료 — Survey는 격자 경유지를 미션 끝에 추가하고, 지오펜스/랠리는 기체에 업로드.
    /// 업로드가 실패하면 그린 점을 그대로 두어 다시 완료하거나 취소할 수 있게 함.</summary>
    private async void FinishDrawAsync()
    {
        // The purpose and a copy of the vertices are taken before any await, so edits made during
        // an upload do not change what is sent. Below the minimum vertex count, the call returns
        // without a message.
        var vm = ViewModel;
        if (vm == null || _surveyVertices.Count < MinVerticesToFinish) return;
        var purpose = _drawPurpose;
        var points = _surveyVertices.ToList();
        try
        {
            if (purpose == DrawPurpose.Survey)
            {
                // An empty grid leaves draw mode and vertices untouched, so the area can be
                // redrawn or cancelled.
                var grid = BuildSurveyGrid(points);
                if (grid.Count == 0)
                {
                    vm.PlanStatusText = $"Survey Grid: 영역이 선 간격({SurveyLineSpacingMeters:F0}m)보다 좁아 경유지를 만들 수 없습니다.";
                    return;
                }
                // The undo snapshot is taken before the bulk operation opens. The finally block
                // ends bulk mode even when adding a waypoint throws.
                vm.Plan?.SaveUndoStateImmediate();
                vm.Plan?.StartBulkOperation();
                try
                {
                    // Sequence is set from the running count; RenumberWaypoints then sets the
                    // final order.
                    foreach (var (lat, lon) in grid)
                        vm.Waypoints.Add(new WaypointItem { Sequence = vm.Waypoints.Count + 1, Command = "WAYPOINT", Altitude = DrawAltitudeMeters, Latitude = lat, Longitude = lon });
                    vm.RenumberWaypoints();
                    vm.RecalculateWaypointMetrics();
                }
                finally { vm.Plan?.EndBulkOperation(); }
                vm.PlanStatusText = $"Survey Grid: 웨이포인트 {grid.Count}개 추가됨";
            }
            else
            {
                // An upload replaces the vehicle's whole fence, so shapes a single polygon cannot
                // carry (circles, exclusions, return point, several polygons) are confirmed first.
                if (purpose == DrawPurpose.FenceInclusion && _lastKnownFence?.HasShapesUploadCannotWriteBack == true
                    && !await ConfirmCriticalAsync("지오펜스 업로드",
                        "기체의 지오펜스에 원·제외 영역·복귀 지점 등 이 폴리곤 하나로 다시 쓸 수 없는 영역이 있습니다.\n" +
                        "업로드하면 모두 지워지고 이 폴리곤으로 바뀝니다.\n\n계속할까요?", "업로드"))
                    return;
                // Rally points are sent with DrawAltitudeMeters; the fence polygon carries only
                // latitude and longitude.
                vm.PlanStatusText = $"{PurposeName(purpose)} 업로드 중…";
                bool ok = purpose == DrawPurpose.Rally
                    ? await vm.MavLinkService.UploadRallyPointsAsync(points, (float)DrawAltitudeMeters)
                    : await vm.MavLinkService.UploadFencePolygonAsync(points);
                // On failure the draw mode and vertices are kept, so finishing again retries the
                // same points.
                if (!ok)
                {
                    vm.PlanStatusText = $"{PurposeName(purpose)} 업로드 실패 — 연결을 확인한 뒤 다시 완료하거나 취소하세요.";
                    return;
                }
                if (purpose == DrawPurpose.Rally) UpdateRallyLayer(points);
                else
                {
                    // The local fence record becomes just the uploaded inclusion polygon, and the
                    // fence layer then draws it.
                    _lastKnownFence = new FenceGeometryData { Polygons = new[] { new FencePolygonData { Vertices = points, IsInclusion = true } }, ItemCount = points.Count };
                    UpdateFenceLayer();
                }
                vm.PlanStatusText = $"{PurposeName(purpose)} 업로드 완료 ({points.Count}점)";
            }
            // Reached only on success; the drawing state is cleared here, after the result is
            // applied.
            _surveyDrawMode = false;
            _surveyVertices.Clear();
            UpdateSurveyLayer();
        }
        catch (Exception ex) { vm.PlanStatusText = $"{PurposeName(purpose)} 실패: " + ex.Message; }
    }

    /// <summary>
    /// Lawnmower sweep over the drawn polygon: east-west lines SurveyLineSpacingMeters apart, the
    /// first half a spacing in from the southern edge, flown in alternating directions. Each line
    /// contributes the points where it crosses the polygon's edges.
    /// </summary>
    private static List<(double Lat, double Lon)> BuildSurveyGrid(IReadOnlyList<(double Lat, double Lon)> polygon)
    {
        // Flat local projection around the first vertex, in metres (x east, y north).
        double lat0 = polygon[0].Lat, lon0 = polygon[0].Lon;
        // Flat projection: 111,320 m per degree of latitude, scaled by cos(lat0) for longitude.
        // Example: at 60° one degree of longitude is about 55,660 m.
        double mPerDegLat = 111320.0, mPerDegLon = 111320.0 * Math.Cos(lat0 * Math.PI / 180);
        var xy = polygon.Select(p => (X: (p.Lon - lon0) * mPerDegLon, Y: (p.Lat - lat0) * mPerDegLat)).ToList();
        double maxY = xy.Max(p => p.Y);
        var grid = new List<(double Lat, double Lon)>();
        bool eastward = true;
        // Example: a polygon spanning y from 0 to 50 m gets sweep lines at 10 and 30; 50 fails the
        // strict test. A polygon 10 m tall or less gets no line at all, so the grid is empty.
        for (double y = xy.Min(p => p.Y) + SurveyLineSpacingMeters / 2; y < maxY; y += SurveyLineSpacingMeters)
        {
            // Each edge that straddles the sweep line adds one crossing, found by linear
            // interpolation. A convex polygon gives two crossings per line; a concave one can give
            // more, and all are kept.
            var xs = new List<double>();
            for (int i = 0; i < xy.Count; i++)
            {
                var a = xy[i];
                var b = xy[(i + 1) % xy.Count];
                // Half-open test, so a vertex lying exactly on the line is counted once.
                if ((a.Y <= y) != (b.Y <= y)) xs.Add(a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            xs.Sort();
            // Every other line runs west to east and the rest east to west, giving a
            // back-and-forth path.
            if (!eastward) xs.Reverse();
            // Local metres are turned back into degrees with the same scale factors used above.
            foreach (var x in xs) grid.Add((lat0 + y / mPerDegLat, lon0 + x / mPerDegLon));
            eastward = !eastward;
        }
        return grid;
    }

    /// <summary>그리는 중인 꼭짓점/포인트(폴리곤 목적이면 외곽선까지)를 목적 색상으로 Survey 레이어에 다시 그림.</summary>
    private void UpdateSurveyLayer()
    {
        // The outline is added before the dots, so the dots draw on top. Rally points get dots
        // only.
        if (SurveyLayer == null) return;
        SurveyLayer.Clear();
        var hex = PurposeColor(_drawPurpose);
        if (DrawAsPolygon) AddArea(SurveyLayer, _surveyVertices, hex);
        foreach (var (lat, lon) in _surveyVertices) AddDot(SurveyLayer, lat, lon, hex);
        SurveyLayer.DataHasChanged();
        _getMap()?.RefreshGraphics();
    }

    /// <summary>기체 지오펜스(_lastKnownFence)를 Fence 레이어에 그림 — 포함 영역은 지오펜스 색, 제외 영역은 앰버, 복귀 지점은 노란 점.</summary>
    private void UpdateFenceLayer()
    {
        // Cleared even without a fence record, so a null _lastKnownFence leaves the layer empty.
        if (FenceLayer == null) return;
        FenceLayer.Clear();
        if (_lastKnownFence is { } fence)
        {
            foreach (var p in fence.Polygons)
                AddArea(FenceLayer, p.Vertices, p.IsInclusion ? PurposeColor(DrawPurpose.FenceInclusion) : FenceExclusionColor);
            foreach (var c in fence.Circles)
                AddArea(FenceLayer, CirclePoints(c.Lat, c.Lon, c.RadiusMeters), c.IsInclusion ? PurposeColor(DrawPurpose.FenceInclusion) : FenceExclusionColor);
            if (fence.ReturnPoint is { } rp) AddDot(FenceLayer, rp.Lat, rp.Lon, FenceReturnPointColor);
        }
        FenceLayer.DataHasChanged();
        _getMap()?.RefreshGraphics();
    }

    /// <summary>
    /// Replaces every rally dot with the given set. An empty set just clears the layer.
    /// </summary>
    private void UpdateRallyLayer(IEnumerable<(double Lat, double Lon)> points)
    {
        if (RallyLayer == null) return;
        RallyLayer.Clear();
        foreach (var (lat, lon) in points) AddDot(RallyLayer, lat, lon, PurposeColor(DrawPurpose.Rally));
        RallyLayer.DataHasChanged();
        _getMap()?.RefreshGraphics();
    }

    /// <summary>
    /// Hooks the current service's fence and rally downloads (once per service), so geometry read
    /// from the vehicle is drawn on the map and FinishDrawAsync knows what a fence upload replaces.
    /// </summary>
    private void AttachVehicleGeometrySync()
    {
        // Returns when there is no service or it is already hooked. When the service instance has
        // changed, the old one's handlers are removed first, so no two services feed the layers.
        var svc = ViewModel?.MavLinkService;
        if (svc == null || ReferenceEquals(svc, _geometryHookedService)) return;
        if (_geometryHookedService != null)
        {
            _geometryHookedService.FenceDownloaded -= OnVehicleFenceDownloaded;
            _geometryHookedService.RallyPointsDownloaded -= OnVehicleRallyPointsDownloaded;
        }
        svc.FenceDownloaded += OnVehicleFenceDownloaded;
        svc.RallyPointsDownloaded += OnVehicleRallyPointsDownloaded;
        _geometryHookedService = svc;
    }

    // Downloads complete off the UI thread, so the layers are redrawn through the dispatcher.
    private void OnVehicleFenceDownloaded(FenceGeometryData fence) =>
        Dispatcher.UIThread.Post(() => { _lastKnownFence = fence; UpdateFenceLayer(); });

    /// <summary>
    /// Select is lazy, so the projection to tuples runs on the UI thread when UpdateRallyLayer
    /// enumerates it.
    /// </summary>
    private void OnVehicleRallyPointsDownloaded(IReadOnlyList<RallyPointData> points) =>
        Dispatcher.UIThread.Post(() => UpdateRallyLayer(points.Select(p => (p.Lat, p.Lon))));

    /// <summary>3점 이상은 채운 폴리곤(공역 표시처럼 알파 45), 2점은 선으로 추가.</summary>
    private static void AddArea(WritableLayer layer, IReadOnlyList<(double Lat, double Lon)> points, string hex)
    {
        // Fewer than two points draw nothing. The ring is closed by appending the first
        // coordinate, because an NTS LinearRing must start and end at the same point. The fill
        // uses alpha 45 of 255 over the outline colour.
        if (points.Count < 2) return;
        var coords = points.Select(p => { var (x, y) = SphericalMercator.FromLonLat(p.Lon, p.Lat); return new Coordinate(x, y); }).ToList();
        Geometry shape = coords.Count >= 3 ? new Polygon(new LinearRing(coords.Append(coords[0]).ToArray())) : new LineString(coords.ToArray());
        var color = MapColor.Parse(hex);
        var feature = new GeometryFeature(shape);
        feature.Styles.Add(new VectorStyle { Fill = new Brush(new Color(color.R, color.G, color.B, 45)), Line = new Pen(color, 2) });
        layer.Add(feature);
    }

    /// <summary>
    /// A small filled circle with a thin black outline, projected the same way as the other
    /// features.
    /// </summary>
    private static void AddDot(WritableLayer layer, double lat, double lon, string hex)
    {
        var point = new PointFeature(SphericalMercator.FromLonLat(lon, lat));
        point.Styles.Add(new SymbolStyle { SymbolScale = 0.5, SymbolType = SymbolType.Ellipse, Fill = new Brush(MapColor.Parse(hex)), Outline = new Pen(Color.Black, 1.5) });
        layer.Add(point);
    }

    /// <summary>48-point ring around a fence circle, with the same flat-earth offsets as the airspace circles.</summary>
    private static List<(double Lat, double Lon)> CirclePoints(double lat, double lon, double radiusMeters)
    {
        // Example: a 100 m radius gives a latitude offset of 100 / 6,371,000 × 57.2958 ≈
        // 0.000899°. The longitude offset grows by 1/cos(lat). The ring is left open; AddArea
        // closes it.
        var ring = new List<(double Lat, double Lon)>();
        for (int i = 0; i < 48; i++)
        {
            double angle = i * 2 * Math.PI / 48;
            ring.Add((lat + radiusMeters / 6371000.0 * (180 / Math.PI) * Math.Cos(angle),
                      lon + radiusMeters / (6371000.0 * Math.Cos(lat * Math.PI / 180)) * (180 / Math.PI) * Math.Sin(angle)));
        }
        return ring;
    }
}
