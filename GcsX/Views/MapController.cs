/*
 * Keeps the map view's state (base tiles, drone and home markers, waypoint and favorite dragging,
 * drawing mode) and, in the code shown here, draws ADS-B aircraft and airspace overlays and builds
 * the plan-tab context menu. Turning ADS-B on subscribes to vehicle reports, starts three UI
 * timers (5 s expiry, 1 s extrapolation, 15 s internet poll) and runs one poll right away. Reports
 * and poll results are upserted into a track table keyed by ICAO, whose point features move in
 * place while their trails grow and are rebuilt into line features. Results from the vehicle event
 * and the internet query are posted to the UI thread before they touch tracks or layers. Airspace
 * zones are cleared and redrawn from AirspaceService on each update, and only while the layer is
 * visible.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Avalonia;
using MapsuiPoint = Mapsui.MPoint;
using NetTopologySuite.Geometries;
using Avalonia.Threading;
using System.Globalization;
using System.Linq;
using System.Threading;
using GcsX.Models;
using GcsX.Services;
using GcsX.ViewModels;
using ProjectionColor = Mapsui.Styles.Color;

namespace GcsX.Views;

/// <summary>
/// 지도·비행계획 뷰 컨트롤러. Mapsui 조작(타일 전환·드론 마커·경유지
/// 히트테스트·펜스 드로잉·지도 좌표 변환·컨텍스트 메뉴)을 담당하며
/// MainWindow는 단일 인스턴스를 보관·위임한다.
/// </summary>
internal sealed partial class MapController
{
    /// <summary>
    /// The map control comes from this delegate at each use rather than being stored, and every
    /// caller here null-checks the result, so methods become no-ops before a map exists.
    /// </summary>
    private readonly Func<MapControl?> _getMap;
    private readonly Func<bool> _isAutoCenterEnabled;
    private readonly Func<string, Control?> _findControl;

    private MapProvider _currentProvider = MapProvider.Esri;
    private MapLayerType _currentLayerType = MapLayerType.Satellite;
    private TileLayer? _baseTileLayer;
    private bool _isSelectedPinVisible;
    /// <summary>
    /// Holds the sum of mouse-wheel deltas between zoom steps.
    /// </summary>
    private double _wheelDeltaAccumulator;

    // 드론 마커 상태 (모든 필드는 UI 스레드에서만 읽고 씁니다)
    private bool _hasCenteredOnDroneOnce;
    /// <summary>
    /// These caches hold the last drawn inputs, so the drone marker is restyled only when position,
    /// yaw, armed state or resolution actually changes.
    /// </summary>
    private bool _droneMarkerRendered;
    private PointFeature? _droneFeature;
    private string? _cachedSvg;
    private bool? _cachedIsArmed;
    private bool? _cachedIsConnected;
    private Mapsui.Styles.ImageStyle? _cachedDroneStyle;
    private double? _lastLat;
    private double? _lastLon;
    private double? _lastYaw;
    private bool? _lastIsArmed;
    private double? _lastResolution;
    private double? _lastHomeResolution;

    /// <summary>
    /// 즐겨찾기 별표 SVG — 갱신마다 새로 만들지 않도록 상수로 보관.
    /// </summary>
    private const string FavoriteStarSvg =
        "svg-content://<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" width=\"24\" height=\"24\">" +
        "<path d=\"M12 2 L14.6 8.6 L21.6 9 L16.2 13.5 L18 20.4 L12 16.5 L6 20.4 L7.8 13.5 L2.4 9 L9.4 8.6 Z\" " +
        "fill=\"#FFD166\" stroke=\"#1A1A1E\" stroke-width=\"1.2\" stroke-linejoin=\"round\"/></svg>";

    // 경유지 hover/drag 상태 (UI 스레드 전용)
    private WaypointItem? _hoverWp;
    /// <summary>
    /// The waypoint being dragged, and whether a press has armed a drag on it.
    /// </summary>
    private WaypointItem? _draggingWp;
    private bool _dragArmed;

    // 즐겨찾기 마커 hover/drag 상태 (UI 스레드 전용)
    private FavoriteLocation? _hoverFav;
    private FavoriteLocation? _draggingFav;

    // 최근 우클릭 좌표 (컨텍스트 메뉴에 표시)
    private double _rightClickLat, _rightClickLon;

    // 빈 곳 좌클릭으로 위치 마커 띄우기 — 드래그(팬 제스처)와 구분하기 위해
    // 누른 위치와 이동 여부를 기록.
    private Avalonia.Point _leftPressPos;
    /// <summary>
    /// A left press becomes a click only if the pointer stays within ClickMoveThreshold; moving
    /// farther sets _leftDragged and treats the press as a pan.
    /// </summary>
    private bool _leftPressPending;
    private bool _leftDragged;
    private const double ClickMoveThreshold = 6.0; // px

    // 디버그 표시 토글 — 기본 OFF
    private bool _showDebugInfo = false;

    // 경유지 우클릭 메뉴
    private ContextMenu? _mapContextMenu;
    // Plan 탭 폴리곤 편집 메뉴
    private ContextMenu? _planContextMenu;
    // 컨텍스트 메뉴를 호스팅할 지도 컨테이너 Grid
    private Grid? _mapContainer;

    // 현재 위치 마커 펄스 타이머 (깜빡임 애니메이션)
    private DispatcherTimer? _blinkTimer;
    // 위치 마커 핀 SVG
    private const string LocationPinSvg =
        "svg-content://<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 32\" width=\"24\" height=\"32\">" +
        "<path d=\"M12 1 C6 1 1.5 5.5 1.5 11.5 C1.5 19 12 31 12 31 C12 31 22.5 19 22.5 11.5 C22.5 5.5 18 1 12 1 Z\" " +
        "fill=\"#FF3366\" stroke=\"#FFFFFF\" stroke-width=\"1.5\" stroke-linejoin=\"round\"/>" +
        "<circle cx=\"12\" cy=\"11.5\" r=\"4\" fill=\"#FFFFFF\"/></svg>";

    /// <summary>
    /// Trail limits in metres: total kept length, fade length, minimum spacing between stored
    /// points, and the base alpha of the solid part.
    /// </summary>
    private const double TrailMaxLengthMeters = 1000;
    private const double TrailFadeLengthMeters = 100;
    private const double TrailMinPointSpacingMeters = 2.0;
    private const int TrailBaseAlpha = 150;

    /// <summary>
    /// Running trail length, the solid line feature, the index where the solid part starts, and
    /// whether the fade zone has filled.
    /// </summary>
    private double _trailTotalMeters;
    private Mapsui.Nts.GeometryFeature? _trailSolidFeature;
    private int _trailSolidStartIndex;
    private bool _trailFadeZoneComplete;

    /// <summary>
    /// Home marker feature with its cached SVG, style and last drawn coordinates, so it is rebuilt
    /// only when the home position moves.
    /// </summary>
    private PointFeature? _homeFeature;
    private string? _cachedHomeSvg;
    private ImageStyle? _cachedHomeStyle;
    private double? _lastHomeLat;
    private double? _lastHomeLon;

    private const int DefaultZoomLevel = 5;

    // Resolution corresponding to zoom level 5
    private const double DefaultZoomResolution = 4891.969810251280;
    private MainViewModel? _viewModel;
    private bool _surveyDrawMode;
    /// <summary>
    /// Selects what the next map clicks create while _surveyDrawMode is on; it starts as Survey.
    /// </summary>
    private DrawPurpose _drawPurpose = DrawPurpose.Survey;

    // 지오펜스 제외 영역(Exclude) 색상 / RTL 도착 지점(Return Point) 색상
    private const string FenceExclusionColor = "#F59E0B"; // 앰버
    /// <summary>
    /// The return point uses a brighter yellow than the usual orange waypoint colour, so the two
    /// stay distinguishable.
    /// </summary>
    private const string FenceReturnPointColor = "#FFD166"; // 밝은 노란색 (일반 경유지 주황과 구분)

    // 드로잉 용도 — Survey 영역, 지오펜스 포함/제외 폴리곤, 원 중심, RTL 도착 지점, 랠리 포인트
    private enum DrawPurpose
    {
        Survey,
        FenceInclusion,
        FenceExclusion,
        FenceCircleCenter,
        FenceReturnPoint,
        Rally
    }

    // 지오펜스 기하 데이터 변경을 구독한 서비스 참조
    private MavLinkService? _geometryHookedService;

    // 마지막으로 알려진 지오펜스 기하 데이터
    private FenceGeometryData? _lastKnownFence;

    // =====================================================================
    // ADS-B 항공기 표시 — 기체(MAVLink) ADS-B 수신과 OpenSky 인터넷 조회
    // (현재 화면에 보이는 영역)의 항공기를 마커·트레일로 그린다.
    // =====================================================================
    private WritableLayer? _adsbLayer;
    /// <summary>
    /// Trails sit on their own layer so each poly-line can be replaced without disturbing the
    /// aircraft points.
    /// </summary>
    private WritableLayer? _adsbTrailLayer;
    private DispatcherTimer? _adsbExpiryTimer;
    private DispatcherTimer? _adsbRenderTimer;
    /// <summary>
    /// The service instance whose AdsbVehicleReceived event is hooked, kept so the handler is
    /// removed from that same instance.
    /// </summary>
    private MavLinkService? _adsbSubscribedTo;
    private bool _adsbEnabled;
    private DispatcherTimer? _adsbPollTimer;
    private CancellationTokenSource? _adsbPollCts;
    /// <summary>
    /// Each trail keeps at most 100 points, and a new point is stored only if it lies at least 5
    /// projected units (25 squared) from the previous one.
    /// </summary>
    private const int AdsbTrailMaxPoints = 100;
    private const double AdsbTrailMinStepSq = 5.0 * 5.0;
    /// <summary>
    /// Views wider than 30 degrees in latitude or longitude are not queried; results beyond 300
    /// aircraft per poll are dropped.
    /// </summary>
    private const double AdsbMaxQuerySpanDeg = 30.0; // 조회 허용 최대 범위(도)
    private const int AdsbMaxInternetMarkers = 300;
    /// <summary>
    /// 인터넷 ADS-B 항공기 비행기 SVG.
    /// </summary>
    private const string AdsbAircraftSvg =
        "svg-content://<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\" width=\"26\" height=\"26\">" +
        "<path d=\"M 50 6 L 68 92 L 50 80 L 32 92 Z\" fill=\"#FFB300\" stroke=\"#4D2A00\" stroke-width=\"5\" " +
        "stroke-linejoin=\"round\"/></svg>";
    /// <summary>이 시간 동안 새 fix가 없는 항공기는 지도에서 제거(OpenSky 15초 폴링 몇 번을 놓쳐도 유지).</summary>
    private static readonly TimeSpan AdsbStaleAfter = TimeSpan.FromSeconds(60);
    // 트레일 실선(항공기 SVG와 같은 호박색, 반투명) / 라벨 배경 — 모든 항공기가 같은 스타일 객체를 공유
    private static readonly VectorStyle AdsbTrailStyle = new() { Line = new Mapsui.Styles.Pen(new ProjectionColor(255, 179, 0, 140), 2) };
    /// <summary>
    /// The label background is shared by every aircraft label, so it is created once.
    /// </summary>
    private static readonly Mapsui.Styles.Brush AdsbLabelBack = new(ProjectionColor.FromArgb(150, 20, 20, 24));

    /// <summary>
    /// Calls with an unchanged value return at once, so repeated toggles neither subscribe twice
    /// nor restart timers.
    /// </summary>
    public void SetAdsbEnabled(bool enabled)
    {
        if (_adsbEnabled == enabled) return;
        _adsbEnabled = enabled;

        var svc = ViewModel?.MavLinkService;
        // The service gets the flag as well, even when no map layers exist yet.
        if (svc != null) svc.AdsbEnabled = enabled;

        if (enabled)
        {
            // Layers are created before any report can arrive, because UpsertAdsb does nothing
            // while _adsbLayer is null.
            EnsureAdsbLayers();
            // The handler is attached only when nothing is subscribed yet, which prevents a second
            // subscription that would deliver each report twice.
            if (svc != null && _adsbSubscribedTo == null)
            {
                svc.AdsbVehicleReceived += OnAdsbVehicleReceived;
                _adsbSubscribedTo = svc;      // 구독한 인스턴스 기억(정확한 해제)
            }
            (_adsbExpiryTimer ??= CreateTimer(TimeSpan.FromSeconds(5), ExpireStaleAdsb)).Start();
            (_adsbRenderTimer ??= CreateTimer(TimeSpan.FromSeconds(1), ExtrapolateAdsb)).Start();
            (_adsbPollTimer ??= CreateTimer(TimeSpan.FromSeconds(15), PollInternetAdsb)).Start();
            // The first internet poll runs immediately instead of waiting 15 s for the timer.
            PollInternetAdsb();
        }
        else
        {
            // Disabling unhooks the event, stops all three timers, cancels any query in flight and
            // empties the tracks and both layers.
            if (_adsbSubscribedTo != null)
            {
                _adsbSubscribedTo.AdsbVehicleReceived -= OnAdsbVehicleReceived;
                _adsbSubscribedTo = null;
            }
            _adsbExpiryTimer?.Stop();
            _adsbRenderTimer?.Stop();
            _adsbPollTimer?.Stop();
            _adsbPollCts?.Cancel();
            ClearAdsb();
        }
    }

    /// <summary>
    /// Wraps an Action in a DispatcherTimer. The timer is returned stopped, and its Tick runs on
    /// the UI thread.
    /// </summary>
    private static DispatcherTimer CreateTimer(TimeSpan interval, Action tick)
    {
        var timer = new DispatcherTimer { Interval = interval };
        timer.Tick += (_, _) => tick();
        return timer;
    }

    /// <summary>
    /// Runs at most once, since the layers are reused after creation; if no map exists yet it does
    /// nothing and can be retried later.
    /// </summary>
    private void EnsureAdsbLayers()
    {
        if (_adsbLayer != null) return;
        var map = _getMap()?.Map;
        if (map == null) return;
        // 트레일(실선)을 항공기 점보다 아래에 그림
        _adsbTrailLayer = new WritableLayer { Name = "ADS-B Trails", Style = null };
        // The trail layer is added before the aircraft layer, so the lines are drawn beneath the
        // aircraft points.
        map.Layers.Add(_adsbTrailLayer, 0);
        _adsbLayer = new WritableLayer { Name = "ADS-B", Style = null };
        map.Layers.Add(_adsbLayer, 0);
    }

    private void OnAdsbVehicleReceived(AdsbVehicle vehicle)
    {
        // Reports without a position are ignored here.
        if (!vehicle.HasPosition) return;
        // Post queues the upsert onto the UI thread, where the track table and layers are handled.
        Dispatcher.UIThread.Post(() => UpsertAdsb(vehicle));
    }

    /// <summary>OpenSky 1회 수집(현재 뷰포트 바운딩 박스).</summary>
    private async void PollInternetAdsb()
    {
        try
        {
            var map = _getMap();
            // A map or navigator that is not ready yet simply skips this cycle; the timer retries
            // 15 s later.
            if (map?.Map?.Navigator == null) return;

            MRect viewport;
            try { viewport = map.Map.Navigator.Viewport.ToExtent(); }
            catch { return; /* 뷰포트 미초기화: 다음 주기에 재시도 */ }

            // Converts the projected viewport corners to degrees and clamps them to valid ranges.
            // For example, a view 40 degrees wide exceeds the 30-degree limit and is not queried.
            var (minLon, minLat) = SphericalMercator.ToLonLat(viewport.MinX, viewport.MinY);
            var (maxLon, maxLat) = SphericalMercator.ToLonLat(viewport.MaxX, viewport.MaxY);
            minLat = Math.Clamp(minLat, -90, 90);
            maxLat = Math.Clamp(maxLat, -90, 90);
            minLon = Math.Clamp(minLon, -180, 180);
            maxLon = Math.Clamp(maxLon, -180, 180);
            // 너무 넓은 범위는 조회하지 않음
            if (maxLat - minLat > AdsbMaxQuerySpanDeg || maxLon - minLon > AdsbMaxQuerySpanDeg) return;

            // A new query cancels the previous one, so a slow response cannot overwrite newer
            // data.
            _adsbPollCts?.Cancel();
            var cts = new CancellationTokenSource();
            _adsbPollCts = cts;

            var traffic = await _openSky.QueryAsync(minLat, minLon, maxLat, maxLon, cts.Token);
            // After the await, results are dropped if this request was superseded or ADS-B was
            // turned off in the meantime.
            if (cts.IsCancellationRequested || !_adsbEnabled) return;

            Dispatcher.UIThread.Post(() =>
            {
                if (!_adsbEnabled) return;
                var added = false;
                // Each aircraft is upserted with notify false so the layer is refreshed once for
                // the whole batch; a full data refresh runs only when at least one new feature was
                // added.
                foreach (var v in traffic.Take(AdsbMaxInternetMarkers))
                    added |= UpsertAdsb(v, notify: false);
                if (_adsbLayer == null) return;
                _adsbLayer.DataHasChanged();
                var m = _getMap();
                if (added) m?.RefreshData(ChangeType.Discrete);
                m?.RefreshGraphics();
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception) { /* 실패/차단은 다음 폴링에 재시도 */ }
    }

    /// <summary>
    /// Returns true only when a new feature was created. Known aircraft are moved in place and
    /// restyled only if their heading or label changed.
    /// </summary>
    private bool UpsertAdsb(AdsbVehicle vehicle, bool notify = true)
    {
        if (!_adsbEnabled || _adsbLayer == null) return false;
        var added = false;

        var (x, y) = SphericalMercator.FromLonLat(vehicle.Lon, vehicle.Lat);
        if (_adsbTracks.TryGetValue(vehicle.Icao, out var track))
        {
            // The stored fix is replaced, so extrapolation always starts from the most recent
            // report.
            track.Fix = vehicle;                       // 항상 최신 fix
            track.Feature.Point.X = x;                 // 점은 직접 이동(재생성 없음)
            track.Feature.Point.Y = y;
            ApplyAdsbStyles(track, vehicle);
        }
        else
        {
            var feature = new PointFeature(new MapsuiPoint(x, y));
            track = new AdsbTrack { Feature = feature, Fix = vehicle };
            ApplyAdsbStyles(track, vehicle);
            _adsbLayer.Add(feature);
            _adsbTracks[vehicle.Icao] = track;
            added = true;
        }

        // Both new and existing tracks get the reported position appended to their trail.
        AppendTrailPoint(track, x, y);
        // Callers that batch several upserts pass false and refresh the layer themselves
        // afterwards.
        if (notify)
        {
            _adsbLayer.DataHasChanged();
            var m = _getMap();
            if (added) m?.RefreshData(ChangeType.Discrete);
            m?.RefreshGraphics();
        }
        return added;
    }

    /// <summary>
    /// 1초 주기 추정 위치 갱신 — fix 사이 구간 동안 마지막 보고 속도·방향으로 진행.
    /// </summary>
    private void ExtrapolateAdsb()
    {
        // Runs every second. Each estimate starts from the last real fix, so errors do not build
        // up between ticks.
        if (_adsbLayer == null || _adsbTracks.Count == 0) return;
        var now = DateTime.UtcNow;
        var changed = false;
        foreach (var track in _adsbTracks.Values)
        {
            var dt = (now - track.Fix.LastSeenUtc).TotalSeconds;
            // Fixes timestamped in the future, and fixes older than 60 s, are skipped; stale
            // tracks are removed by ExpireStaleAdsb instead.
            if (dt < 0 || dt > AdsbStaleAfter.TotalSeconds) continue; // stale 는 별도 제거
            // Below 0.5 m/s the aircraft is treated as stationary and left at its reported point.
            if (track.Fix.GroundSpeedMps < 0.5) continue;             // 정지/대지속도 미상
            var (lat, lon) = DeadReckon(track.Fix.Lat, track.Fix.Lon,
                                        track.Fix.HeadingDeg, track.Fix.GroundSpeedMps, dt);
            var (x, y) = SphericalMercator.FromLonLat(lon, lat);
            track.Feature.Point.X = x;
            track.Feature.Point.Y = y;
            // 추정 위치도 트레일에 누적
            AppendTrailPoint(track, x, y);
            changed = true;
        }
        if (changed)
        {
            // The trail layer is signalled only if some trail was actually rebuilt.
            if (RebuildAdsbTrailLayer()) _adsbTrailLayer?.DataHasChanged();
            _adsbLayer.DataHasChanged();
            _getMap()?.RefreshGraphics();
        }
    }

    /// <summary>트레일에 점 추가(최소 간격·최대 길이 유지).</summary>
    private static void AppendTrailPoint(AdsbTrack track, double x, double y)
    {
        // The spacing check compares squared distances. A point 3 units from the last one (9 < 25)
        // is discarded.
        if (track.Trail.Count > 0)
        {
            var last = track.Trail[track.Trail.Count - 1];
            var dx = x - last.X;
            var dy = y - last.Y;
            if (dx * dx + dy * dy < AdsbTrailMinStepSq) return; // 너무 촘촘하면 생략
        }
        track.Trail.Add(new MapsuiPoint(x, y));
        // Once a trail passes 100 points, the oldest point is removed so the trail keeps a fixed
        // maximum length.
        if (track.Trail.Count > AdsbTrailMaxPoints) track.Trail.RemoveAt(0);
        // The flag makes RebuildAdsbTrailLayer regenerate this track's line on its next pass.
        track.TrailDirty = true;
    }

    /// <summary>
    /// Only dirty tracks are rebuilt, and trails with fewer than two points are skipped because a
    /// line needs two. Returns whether any line was created or replaced.
    /// </summary>
    private bool RebuildAdsbTrailLayer()
    {
        if (_adsbTrailLayer == null) return false;
        var changed = false;
        foreach (var track in _adsbTracks.Values)
        {
            if (!track.TrailDirty) continue;
            track.TrailDirty = false;
            if (track.Trail.Count < 2) continue;
            var coords = new Coordinate[track.Trail.Count];
            for (var i = 0; i < coords.Length; i++)
                coords[i] = new Coordinate(track.Trail[i].X, track.Trail[i].Y);
            var line = new LineString(coords);
            // The first rebuild adds a feature to the layer; later rebuilds swap its geometry and
            // call Modified so the renderer picks up the change.
            if (track.TrailFeature == null)
            {
                track.TrailFeature = new GeometryFeature(line);
                track.TrailFeature.Styles.Add(AdsbTrailStyle);
                _adsbTrailLayer.Add(track.TrailFeature);
            }
            else
            {
                track.TrailFeature.Geometry = line;
                track.TrailFeature.Modified();
            }
            changed = true;
        }
        return changed;
    }

    /// <summary>AdsbStaleAfter 이상 수신되지 않은 항공기 제거.</summary>
    private void ExpireStaleAdsb()
    {
        // A track expires when its last fix is more than 60 s old. With the 5 s timer, an aircraft
        // is gone between 60 and about 65 s after its last report.
        if (_adsbLayer == null || _adsbTracks.Count == 0) return;
        var now = DateTime.UtcNow;
        var stale = _adsbTracks.Where(kv => now - kv.Value.Fix.LastSeenUtc > AdsbStaleAfter)
                               .Select(kv => kv.Key).ToList();
        if (stale.Count == 0) return;

        foreach (var icao in stale)
        {
            // The trail feature is removed together with its track.
            if (_adsbTracks.Remove(icao, out var track) && track.TrailFeature != null)
                _adsbTrailLayer?.TryRemove(track.TrailFeature, null);
        }
        // The aircraft layer is emptied and refilled from the surviving tracks instead of removing
        // features one by one.
        _adsbLayer.Clear();
        foreach (var track in _adsbTracks.Values) _adsbLayer.Add(track.Feature);
        _adsbLayer.DataHasChanged();
        RebuildAdsbTrailLayer();
        _adsbTrailLayer?.DataHasChanged();
        _getMap()?.RefreshGraphics();
    }

    private void ClearAdsb()
    {
        _adsbTracks.Clear();
        _adsbLayer?.Clear();
        _adsbLayer?.DataHasChanged();
        _adsbTrailLayer?.Clear();
        _adsbTrailLayer?.DataHasChanged();
        _getMap()?.RefreshGraphics();
    }

    /// <summary>위치·방향·속도 dead reckoning(구면 측지선 추정).</summary>
    private static (double Lat, double Lon) DeadReckon(
        double lat, double lon, double headingDeg, double speedMps, double dtSec)
    {
        const double R = 6371000.0; // 지구 반지름 [m]
        // d is the travelled angular distance. At 100 m/s for 10 s, d = 1000 / 6371000 ≈ 1.57e-4
        // rad; with heading 0 the latitude grows by about 0.009°.
        var d = speedMps * dtSec / R;
        var brg = headingDeg * Math.PI / 180.0;
        var p1 = lat * Math.PI / 180.0;
        var l1 = lon * Math.PI / 180.0;
        // Standard destination-point formula on a sphere: latitude first, then the longitude
        // change, which depends on the new latitude.
        var p2 = Math.Asin(Math.Sin(p1) * Math.Cos(d) + Math.Cos(p1) * Math.Sin(d) * Math.Cos(brg));
        var l2 = l1 + Math.Atan2(Math.Sin(brg) * Math.Sin(d) * Math.Cos(p1),
                                 Math.Cos(d) - Math.Sin(p1) * Math.Sin(p2));
        return (p2 * 180.0 / Math.PI, l2 * 180.0 / Math.PI);
    }

    /// <summary>
    /// 마커 스타일 갱신 — 비행기 SVG를 fix의 진행 방향으로 회전(지도 회전
    /// 추종) + 콜사인/고도 라벨. 방향·라벨이 바뀔 때만 스타일을 다시 짬.
    /// </summary>
    private static void ApplyAdsbStyles(AdsbTrack track, AdsbVehicle vehicle)
    {
        var feature = track.Feature;
        // Altitude is rounded to whole metres, so 1234.6 gives "1235 m". A change smaller than
        // that rounding leaves the label unchanged.
        var label = $"{vehicle.DisplayName}\n{vehicle.AltitudeM:0} m";
        // Styles are rebuilt only when the feature has none yet or the heading or label text
        // differs from the last applied values.
        if (feature.Styles.Count > 0
            && track.StyledHeading == vehicle.HeadingDeg && track.StyledText == label) return;
        track.StyledHeading = vehicle.HeadingDeg;
        track.StyledText = label;

        feature.Styles.Clear();
        // The SVG points up in its own frame, so SymbolRotation equal to the heading in degrees
        // aims it along the track. RotateWithMap keeps it aligned when the map is rotated.
        feature.Styles.Add(new ImageStyle
        {
            Image = AdsbAircraftSvg,
            SymbolScale = 1.0,
            SymbolRotation = vehicle.HeadingDeg,
            RotateWithMap = true
        });
        // The label sits 14 px above the symbol, with the callsign on one line and the altitude on
        // the next.
        feature.Styles.Add(new LabelStyle
        {
            Text = label,
            ForeColor = Mapsui.Styles.Color.White,
            BackColor = AdsbLabelBack,
            Font = new Mapsui.Styles.Font { Size = 9 },
            HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center,
            VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Bottom,
            Offset = new Mapsui.Styles.Offset(0, -14)
        });
    }

    public WritableLayer? AirspaceLayer { get; private set; }

    /// <summary>
    /// The layer is created empty and filled right away, so whatever visibility flag is already set
    /// applies at start.
    /// </summary>
    public void InitAirspaceLayer(MapControl mapControl)
    {
        AirspaceLayer = new WritableLayer { Name = "Airspace", Style = null };
        mapControl.Map.Layers.Add(AirspaceLayer, 0);
        UpdateAirspaceLayer();
    }

    public void ToggleAirspaceLayer(bool isVisible)
    {
        // The flag is stored even if the layer does not exist yet, so InitAirspaceLayer honours it
        // later.
        _isAirspaceLayerVisible = isVisible;
        if (AirspaceLayer != null)
        {
            AirspaceLayer.Enabled = isVisible;
            UpdateAirspaceLayer();
            AirspaceLayer.DataHasChanged();
            _getMap()?.RefreshGraphics();
        }
    }

    /// <summary>
    /// Every call clears all zone features and rebuilds them, so it always mirrors the current zone
    /// list. While hidden, the layer is left empty.
    /// </summary>
    public void UpdateAirspaceLayer()
    {
        if (AirspaceLayer == null) return;
        AirspaceLayer.Clear();

        // 레이어가 보이는 상태일 때만 비행금지구역을 지도에 표시
        if (!_isAirspaceLayerVisible) return;

        var zones = AirspaceService.Instance.Zones;
        foreach (var zone in zones)
        {
            if (zone.IsCircle)
            {
                AddCircleZoneFeature(zone);
            }
            else if (zone.PolygonPoints.Count >= 3)
            {
                AddPolygonZoneFeature(zone);
            }
        }
        AirspaceLayer.DataHasChanged();
        _getMap()?.RefreshGraphics();
    }

    private void AddCircleZoneFeature(AirspaceZone zone)
    {
        if (AirspaceLayer == null) return;

        var coords = new List<Coordinate>();
        // Builds a 48-segment ring. The loop runs from 0 to 48 inclusive, so the 49th point equals
        // the first and the ring closes. For a 5000 m radius at 37°N, the latitude offset is about
        // 0.045° and the longitude offset about 0.056°.
        int segments = 48;
        double radiusKm = zone.RadiusMeters / 1000.0;

        for (int i = 0; i <= segments; i++)
        {
            var angle = i * (2.0 * Math.PI / segments);
            var offsetLat = radiusKm / 6371.0 * (180.0 / Math.PI) * Math.Cos(angle);
            // The longitude offset is divided by the cosine of the latitude, because meridians
            // converge toward the poles.
            var offsetLon = radiusKm / (6371.0 * Math.Cos(zone.Center.Lat * Math.PI / 180.0)) * (180.0 / Math.PI) * Math.Sin(angle);
            var pt = Mapsui.Projections.SphericalMercator.FromLonLat(zone.Center.Lon + offsetLon, zone.Center.Lat + offsetLat);
            coords.Add(new Coordinate(pt.x, pt.y));
        }

        var polygon = new NetTopologySuite.Geometries.Polygon(new NetTopologySuite.Geometries.LinearRing(coords.ToArray()));
        var polygonFeature = new Mapsui.Nts.GeometryFeature(polygon);

        var strokeColor = MapColor.Parse(zone.Color);
        // The fill reuses the stroke colour at alpha 45 of 255, so the zone is tinted but the map
        // beneath stays visible.
        var fillColor = new Mapsui.Styles.Color(strokeColor.R, strokeColor.G, strokeColor.B, 45);

        polygonFeature.Styles.Add(new VectorStyle
        {
            Fill = new Mapsui.Styles.Brush(fillColor),
            Line = new Mapsui.Styles.Pen(strokeColor, 2)
        });
        AirspaceLayer.Add(polygonFeature);

        var centerPt = Mapsui.Projections.SphericalMercator.FromLonLat(zone.Center.Lon, zone.Center.Lat);
        // A separate point feature at the centre carries the zone Id label; only circular zones
        // get one.
        var labelFeature = new PointFeature(new MapsuiPoint(centerPt.x, centerPt.y));
        labelFeature.Styles.Add(new LabelStyle
        {
            Text = zone.Id,
            Font = new Mapsui.Styles.Font { FontFamily = "Arial", Size = 10, Bold = true },
            ForeColor = Mapsui.Styles.Color.White,
            BackColor = new Mapsui.Styles.Brush(new Mapsui.Styles.Color(strokeColor.R, strokeColor.G, strokeColor.B, 200)),
            HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center,
            VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Center
        });
        AirspaceLayer.Add(labelFeature);
    }

    private void AddPolygonZoneFeature(AirspaceZone zone)
    {
        if (AirspaceLayer == null) return;

        var coords = zone.PolygonPoints.Select(v =>
        {
            var pt = Mapsui.Projections.SphericalMercator.FromLonLat(v.Lon, v.Lat);
            return new Coordinate(pt.x, pt.y);
        }).ToList();

        // Close the polygon
        coords.Add(new Coordinate(coords[0].X, coords[0].Y));

        var polygon = new NetTopologySuite.Geometries.Polygon(new NetTopologySuite.Geometries.LinearRing(coords.ToArray()));
        var polygonFeature = new Mapsui.Nts.GeometryFeature(polygon);

        var strokeColor = MapColor.Parse(zone.Color);
        var fillColor = new Mapsui.Styles.Color(strokeColor.R, strokeColor.G, strokeColor.B, 45);

        polygonFeature.Styles.Add(new VectorStyle
        {
            Fill = new Mapsui.Styles.Brush(fillColor),
            Line = new Mapsui.Styles.Pen(strokeColor, 2)
        });
        AirspaceLayer.Add(polygonFeature);
    }

    // ============ Plan 탭 (폴리곤 편집) 컨텍스트 메뉴 ============

    private ContextMenu CreatePlanContextMenu()
    {
        // Only the dark styling is set here; the items are added by the caller.
        var menu = new ContextMenu();
        menu.Background      = Avalonia.Media.Brush.Parse("#1A1A1E");
        menu.BorderBrush     = Avalonia.Media.Brush.Parse("#2D2D35");
        menu.BorderThickness = new Thickness(1);
        menu.CornerRadius    = new CornerRadius(8);
        menu.Padding         = new Thickness(2);
        return menu;
    }

    private void AddCoordinateHeader(ContextMenu menu, MapControl map)
    {
        // 메뉴를 만드는 시점의 우클릭 좌표를 캡처해 복사·열기에 사용합니다.
        var lat = _rightClickLat;
        // The coordinates are copied into locals, so a later right-click does not change what this
        // menu copies or opens.
        var lon = _rightClickLon;
        // Six decimals with the invariant culture always give a dot as the decimal separator,
        // whatever the system locale.
        var coordText = $"{lat.ToString("F6", CultureInfo.InvariantCulture)}, {lon.ToString("F6", CultureInfo.InvariantCulture)}";

        // The first item is a disabled header that only displays the coordinates.
        menu.Items.Add(new MenuItem { Header = $"📍 {coordText}", FontWeight = FontWeight.Bold, Foreground = Avalonia.Media.Brush.Parse("#00E5FF"), IsEnabled = false, Height = 28 });
        menu.Items.Add(new MenuItem { Header = "📋 좌표 복사", Command = new RelayCommand(() => _ = CopyTextAsync(map, coordText)), Foreground = MenuFg(map), FontSize = 11, Height = 28 });
        menu.Items.Add(new MenuItem { Header = "🗺 네이버 지도에서 열기", Command = new RelayCommand(() => OpenUrl(NaverMapUrl(lat, lon))), Foreground = MenuFg(map), FontSize = 11, Height = 28 });
        menu.Items.Add(new Separator { Background = Avalonia.Media.Brush.Parse("#2D2D35") });
    }

    /// <summary>
    /// Builds a Naver Map link with seven decimals and the invariant culture. The query takes
    /// longitude first and latitude second, which is the reverse of this method's parameter order.
    /// </summary>
    private static string NaverMapUrl(double lat, double lon) =>
        string.Format(CultureInfo.InvariantCulture, "https://map.naver.com/v5/?c={0:F7},{1:F7},17,0,0,0,dh", lon, lat);
}
