/*
 * Draws a mission altitude profile against terrain elevation and flags stretches where the mission
 * line falls below the ground. Changes to the bound waypoint collection, to individual waypoint
 * fields or to the home coordinates go through ScheduleRecompute. That call rebuilds the
 * distance-ordered node list at once and draws the path with raw altitudes. It also restarts a 500
 * ms debounce timer, whose tick runs RecomputeTerrainAsync. That method samples points along the
 * path, fetches their elevations from the shared TerrainService, converts every node to AMSL and
 * stores samples with collision flags for Render. Pointer moves drive a crosshair tooltip and a
 * static event carrying the interpolated latitude and longitude.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;

namespace GcsX.Views
{
    /// <summary>
    /// 미션 고도 프로파일 + 지형 표고 기반 충돌 차트.
    ///
    /// 좌표계: 모든 고도 비교는 AMSL(평균해수면)로 정렬합니다.
    ///   Absolute : 웨이포인트 고도 == AMSL (그대로 사용)
    ///   Terrain  : GL 고도(지면 기준) → 해당 지점의 지형표고를 더해 AMSL로 변환
    ///   Home     : 홈 지형표고(AMSL)를 그대로 사용
    ///   Relative : 이륙(홈) 지형표고를 더해 AMSL로 변환
    /// 그린 선도 미션의 "평균해수면 기준 고도"로, 아래 지형선과 직접 비교합니다.
    /// 지형 표고는 TerrainService가 채웁니다.
    /// </summary>
    public class MissionElevationProfileControl : Control
    {
        /// <summary>
        /// Setting a new collection moves the change subscriptions from the old collection to the
        /// new one and schedules a recompute, as handled in OnPropertyChanged.
        /// </summary>
        public static readonly StyledProperty<ObservableCollection<WaypointItem>?> WaypointsProperty =
            AvaloniaProperty.Register<MissionElevationProfileControl, ObservableCollection<WaypointItem>?>(nameof(Waypoints));

        /// <summary>
        /// Home latitude and longitude together mark the takeoff point; the pair 0,0 is read as "no
        /// home" by BuildNodesAndDrawImmediately.
        /// </summary>
        public static readonly StyledProperty<double> HomeLatitudeProperty =
            AvaloniaProperty.Register<MissionElevationProfileControl, double>(nameof(HomeLatitude));

        public static readonly StyledProperty<double> HomeLongitudeProperty =
            AvaloniaProperty.Register<MissionElevationProfileControl, double>(nameof(HomeLongitude));

        public ObservableCollection<WaypointItem>? Waypoints
        {
            get => GetValue(WaypointsProperty);
            set => SetValue(WaypointsProperty, value);
        }

        public double HomeLatitude
        {
            get => GetValue(HomeLatitudeProperty);
            set => SetValue(HomeLatitudeProperty, value);
        }

        public double HomeLongitude
        {
            get => GetValue(HomeLongitudeProperty);
            set => SetValue(HomeLongitudeProperty, value);
        }

        // ── 차트 상수 ──
        private const double PaddingLeft = 46;
        /// <summary>
        /// Render replaces the top and bottom padding when the control is under 90 px high and the
        /// left padding when it is under 110 px high; UpdateHoverLocation always uses the
        /// constants.
        /// </summary>
        private const double PaddingRight = 14;
        private const double PaddingTop = 12;
        private const double PaddingBottom = 20;
        /// <summary>
        /// Target number of terrain samples over the whole route; each segment gets a share
        /// proportional to its length, with at least one sample.
        /// </summary>
        private const int MaxSamples = 100;

        /// <summary>
        /// A value of -1 together with _isMouseOver false means no pointer is over the chart.
        /// </summary>
        private double _mouseX = -1;
        private bool _isMouseOver;
        private Pen? _tooltipBorderPen;   // 마우스 오버형 툴팁 테두리 펜(매 렌더 신규 할당 방지)

        /// <summary>
        /// Set on every rebuild that has a waypoint collection; RecomputeTerrainAsync refuses to
        /// query terrain without it, because Home and Relative frames need the home elevation.
        /// </summary>
        private bool _hasHome;
        private bool _hasCollision;
        /// <summary>
        /// False after every node rebuild until a terrain query succeeds; Render picks the sampled
        /// AMSL path or the raw node path from this flag.
        /// </summary>
        private bool _terrainLoaded;
        private string? _statusMessage;
        /// <summary>
        /// Only the most recent terrain query keeps a live token; each new schedule or query
        /// cancels the previous one so stale results are dropped.
        /// </summary>
        private CancellationTokenSource? _computeCts;
        /// <summary>
        /// Created lazily by ScheduleRecompute and discarded on detach.
        /// </summary>
        private DispatcherTimer? _debounce;
        /// <summary>
        /// Exists only while attached to the visual tree and runs only while a collision is
        /// present; each tick flips _blinkOn so the red highlight flashes.
        /// </summary>
        private DispatcherTimer? _blink;
        private bool _blinkOn;

        /// <summary>XAML에서 생성되므로 단일 공유 서비스를 필드 초기화로 보장(기동 시 경합·이중 생성 방지).</summary>
        private static readonly TerrainService s_terrain = new();

        // ── 정적 리소스 ──
        private static readonly Typeface LabelTypeface = new("Inter, Roboto, sans-serif", FontStyle.Normal, FontWeight.Normal);
        private static readonly Typeface BoldTypeface = new("Inter, Roboto, sans-serif", FontStyle.Normal, FontWeight.Bold);
        private static readonly Pen GridPen = new(new SolidColorBrush(Color.Parse("#26FFFFFF")), 1);
        private static readonly SolidColorBrush TerrainFillBrush = new(Color.Parse("#59806B4A"));
        private static readonly Pen TerrainPen = new(new SolidColorBrush(Color.Parse("#B5895E")), 1.5);
        private static readonly Pen MissionLinePen = new(new SolidColorBrush(Color.Parse("#00E5FF")), 2);
        private static readonly SolidColorBrush MissionFillBrush = new(Color.Parse("#3300E5FF"));
        private static readonly SolidColorBrush CollisionFillBrush = new(Color.Parse("#66FF2A2A"));
        private static readonly Pen CollisionPen = new(new SolidColorBrush(Color.Parse("#FF2A2A")), 2.5);
        private static readonly SolidColorBrush HomeNodeBrush = new(Color.Parse("#22C55E"));
        private static readonly SolidColorBrush NodeBrush = new(Color.Parse("#00E5FF"));
        private static readonly SolidColorBrush WarnTextBrush = new(Color.Parse("#FF5A5A"));
        private static readonly Pen CrosshairPen = new(new SolidColorBrush(Color.Parse("#FFB454")), 1);

        // ── 그려지는 노드 (Sequence 정렬, Home 포함) ──
        private readonly record struct Node(double Distance, double Lat, double Lon, double Altitude, string Frame, int Sequence);

        // ── 샘플 (지형표고 AMSL + 미션 고도 AMSL) ──
        private readonly record struct Sample(double Distance, double TerrainAmsl, double MissionAmsl, bool Collision);

        /// <summary>
        /// Replaced as a whole list rather than mutated, so an async query that captured the
        /// previous list keeps a consistent snapshot.
        /// </summary>
        private List<Node> _nodes = new();
        /// <summary>
        /// Sampled profile in increasing distance order; empty until terrain is loaded for the
        /// current nodes.
        /// </summary>
        private List<Sample> _samples = new();
        /// <summary>
        /// Tracks which items carry an OnWaypointChanged handler, so each item is subscribed once
        /// and every handler can be removed again.
        /// </summary>
        private readonly HashSet<WaypointItem> _subscribedWaypoints = new();

        public MissionElevationProfileControl()
        {
        }

        static MissionElevationProfileControl()
        {
            // Only Waypoints triggers an automatic redraw here; home and data changes redraw
            // through the explicit InvalidateVisual calls in the recompute path.
            AffectsRender<MissionElevationProfileControl>(WaypointsProperty);
        }

        /// <summary>차트 마우스 위치와 대응하는 좌표를 MainWindow에 전달하기 위한 이벤트</summary>
        public static event Action<(double Lat, double Lon)?>? ProfileHoverLocationChanged;

        /// <summary>
        /// Converts the pointer x position into a distance along the route and raises the static
        /// event with the interpolated position, or with null when there is no route, no usable
        /// width, or the pointer is outside the route distance.
        /// </summary>
        private void UpdateHoverLocation()
        {
            if (!_isMouseOver || _nodes.Count < 2)
            {
                ProfileHoverLocationChanged?.Invoke(null);
                return;
            }

            double chartW = Bounds.Width - PaddingLeft - PaddingRight;
            double maxDist = _nodes[_nodes.Count - 1].Distance;

            if (chartW <= 0 || maxDist <= 0)
            {
                ProfileHoverLocationChanged?.Invoke(null);
                return;
            }

            double relX = _mouseX - PaddingLeft;
            // Example: chart width 300 px, route 1200 m, pointer 75 px right of the left padding
            // gives 75 / 300 × 1200 = 300 m.
            double hoverDist = (relX / chartW) * maxDist;

            if (hoverDist < 0 || hoverDist > maxDist)
            {
                ProfileHoverLocationChanged?.Invoke(null);
                return;
            }

            // 해당 거리에 위치한 두 노드를 찾아 위도/경도를 선형 보간
            for (int i = 0; i < _nodes.Count - 1; i++)
            {
                // The first segment whose range contains the distance wins, so a distance exactly
                // on a shared node uses the earlier segment.
                Node a = _nodes[i], b = _nodes[i + 1];
                if (hoverDist >= a.Distance && hoverDist <= b.Distance)
                {
                    double segDist = b.Distance - a.Distance;
                    // Zero-length segments come from consecutive points at the same position; t =
                    // 0 avoids dividing by zero. Example: nodes at 100 m and 300 m, hover at 150 m
                    // gives t = 0.25.
                    double t = segDist > 0 ? (hoverDist - a.Distance) / segDist : 0.0;
                    double hoverLat = a.Lat + (b.Lat - a.Lat) * t;
                    double hoverLon = a.Lon + (b.Lon - a.Lon) * t;

                    ProfileHoverLocationChanged?.Invoke((hoverLat, hoverLon));
                    return;
                }
            }
        }

        // ───────── 수명 주기 / 데이터 구독 ─────────

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // The old collection is unwired before the new one is wired so that handlers never
            // stay attached to a collection the control no longer shows.
            if (change.Property == WaypointsProperty)
            {
                Unwire(change.GetOldValue<ObservableCollection<WaypointItem>?>());
                Wire(change.GetNewValue<ObservableCollection<WaypointItem>?>());
                ScheduleRecompute();
            }
            else if (change.Property == HomeLatitudeProperty || change.Property == HomeLongitudeProperty)
            {
                ScheduleRecompute();
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // A fresh timer is built on each attach because detach discards it; the 450 ms
            // interval sets the flash rate of the collision highlight.
            _blink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            _blink.Tick += (_, _) => { _blinkOn = !_blinkOn; InvalidateVisual(); };
            UpdateBlinkTimer();
            ScheduleRecompute();
        }

        /// <summary>
        /// Keeps the blink timer in step with _hasCollision; called after every change to that
        /// flag.
        /// </summary>
        private void UpdateBlinkTimer()
        {
            if (_blink is null) return;
            if (_hasCollision)
            {
                // Starting with _blinkOn true makes the highlight visible at once instead of after
                // the first tick.
                if (!_blink.IsEnabled) { _blinkOn = true; _blink.Start(); }
            }
            else if (_blink.IsEnabled)
            {
                _blink.Stop(); _blinkOn = false;
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Stopping the timers and cancelling any terrain query stops further callbacks from
            // redrawing a detached control; both timers are rebuilt when they are needed again.
            _blink?.Stop();
            _blink = null;
            _debounce?.Stop();
            _debounce = null;
            _computeCts?.Cancel();
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// The collection currently subscribed to; SyncWaypointSubscriptions reads it rather than
        /// the property so it follows exactly what Wire and Unwire did.
        /// </summary>
        private ObservableCollection<WaypointItem>? _wired;

        /// <summary>
        /// Subscribes to structural changes of the collection and then to property changes of every
        /// item already in it.
        /// </summary>
        private void Wire(ObservableCollection<WaypointItem>? coll)
        {
            if (coll is null) return;
            _wired = coll;
            coll.CollectionChanged += OnCollectionChanged;
            SyncWaypointSubscriptions();
        }

        /// <summary>
        /// Clears every item subscription, not only those of this collection, because
        /// _subscribedWaypoints holds items of the wired collection only.
        /// </summary>
        private void Unwire(ObservableCollection<WaypointItem>? coll)
        {
            if (coll is null) return;
            coll.CollectionChanged -= OnCollectionChanged;
            // The reference check keeps _wired from being cleared when a collection other than the
            // current one is unwired.
            if (ReferenceEquals(_wired, coll)) _wired = null;
            UnsubscribeAllWaypoints();
        }

        private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SyncWaypointSubscriptions();
            ScheduleRecompute();
        }

        /// <summary>
        /// 현재 컬렉션에 남아 있는 항목만 구독하도록 나간 항목을 정리하고
        /// 새 항목에 구독을 추가한다. (reset/replace로 빠진 항목이 frozen 되지 않음)
        /// </summary>
        private void SyncWaypointSubscriptions()
        {
            // With no wired collection nothing should stay subscribed, so all item handlers are
            // dropped.
            var coll = _wired;
            if (coll is null)
            {
                UnsubscribeAllWaypoints();
                return;
            }

            // A set is built first so that checking each subscribed item for membership does not
            // rescan the collection.
            var liveSet = new HashSet<WaypointItem>(coll);
            _subscribedWaypoints.RemoveWhere(wp =>
            {
                if (liveSet.Contains(wp)) return false;
                wp.PropertyChanged -= OnWaypointChanged;
                return true;
            });

            foreach (WaypointItem wp in coll)
            {
                // HashSet.Add returns false for an item already tracked, so an item listed twice,
                // or one kept across a change, never gets a second handler.
                if (_subscribedWaypoints.Add(wp))
                {
                    wp.PropertyChanged += OnWaypointChanged;
                }
            }
        }

        private void UnsubscribeAllWaypoints()
        {
            foreach (WaypointItem wp in _subscribedWaypoints)
            {
                wp.PropertyChanged -= OnWaypointChanged;
            }
            _subscribedWaypoints.Clear();
        }

        private void OnWaypointChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 렌더/파생 속성(Is/VerticalSpeedMps/Type/Image...)은 재계산하지 않아
            // 지형 재조회·차트 깜빡임을 방지한다.
            switch (e.PropertyName)
            {
                // Only fields that change the path geometry, the ordering or the altitude
                // reference lead to a recompute.
                case nameof(WaypointItem.Altitude):
                case nameof(WaypointItem.Distance):
                case nameof(WaypointItem.Latitude):
                case nameof(WaypointItem.Sequence):
                case nameof(WaypointItem.Longitude):
                case nameof(WaypointItem.Command):
                case nameof(WaypointItem.Frame):
                    ScheduleRecompute();
                    break;
            }
        }

        // ───────── 재계산 (디바운스 + 취소) ─────────

        private void ScheduleRecompute()
        {
            // An in-flight terrain query is cancelled first; its results would belong to the old
            // node list that is being replaced.
            _computeCts?.Cancel();
            BuildNodesAndDrawImmediately();

            // Stop then Start restarts the 500 ms wait, so a burst of edits yields a single
            // terrain query 500 ms after the last one.
            _debounce ??= CreateDebounce();
            _debounce.Stop();
            _debounce.Start();
        }

        private DispatcherTimer CreateDebounce()
        {
            // The timer is stopped inside its own tick so that it fires once per restart.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            t.Tick += (_, _) =>
            {
                // The task is discarded; RecomputeTerrainAsync catches its own query failures and
                // reports them through _statusMessage.
                t.Stop();
                _ = RecomputeTerrainAsync();
            };
            return t;
        }

        private void BuildNodesAndDrawImmediately()
        {
            // 항상 먼저 미션 경로를 빌드(호출자가 프로파일을 "지웠다"고 가정하지 않도록).
            // HomeLat/Lon 0,0은 유효 좌표가 아니므로 홈 노드 없이 Waypoint→Node만 갱신한다.
            var nodes = new List<Node>();
            var coll = Waypoints;
            if (coll is { })
            {
                double hLat = HomeLatitude, hLon = HomeLongitude;
                // Only exactly 0,0 counts as missing; any other value, even one near zero, is
                // treated as a real home.
                bool hasHome = !(hLat == 0 && hLon == 0);
                _hasHome = hasHome;

                // Distance is cumulative metres from the first node; when there is no home the
                // first map waypoint sits at distance 0.
                double prevLat = 0, prevLon = 0;
                bool hasPrev = false;
                double distance = 0;

                if (hasHome)
                {
                    // The home node gets altitude 0 and frame "Home", so ToAmsl later places it at
                    // the home terrain elevation.
                    nodes.Add(new Node(0, hLat, hLon, 0, "Home", 0));
                    prevLat = hLat; prevLon = hLon; hasPrev = true;
                }

                foreach (WaypointItem wp in coll)
                {
                    // Items that are not map waypoints are skipped entirely and add no distance,
                    // so the path joins the map waypoints on either side of them.
                    if (!wp.IsMapWaypoint) continue;

                    if (hasPrev)
                    {
                        // Adds the haversine distance from the previous kept point. Example: home
                        // then waypoints 300 m and 500 m further on give node distances 0, 300,
                        // 800.
                        distance += GeoUtils.HaversineMeters(prevLat, prevLon, wp.Latitude, wp.Longitude);
                    }

                    nodes.Add(new Node(distance, wp.Latitude, wp.Longitude, wp.Altitude, wp.Frame, wp.Sequence));
                    prevLat = wp.Latitude;
                    prevLon = wp.Longitude;
                    hasPrev = true;
                }
            }

            // Any previous terrain result is discarded along with the old nodes, and the collision
            // state is reset so the blink timer stops until a new query finds a collision.
            _nodes = nodes;
            _terrainLoaded = false;
            _samples = new List<Sample>();
            _hasCollision = false;
            UpdateBlinkTimer();
            InvalidateVisual();
        }

        /// <summary>
        /// Runs on the UI thread from the debounce tick; its awaits resume there, so the fields and
        /// the redraw are updated on the dispatcher.
        /// </summary>
        private async Task RecomputeTerrainAsync()
        {
            // A fresh token source replaces the previous one, so only this query's results can be
            // stored.
            _computeCts?.Cancel();
            var cts = new CancellationTokenSource();
            _computeCts = cts;
            var ct = cts.Token;

            // Captures the current node list; a rebuild during the await replaces _nodes but
            // cancels this query, so the snapshot is never paired with newer nodes.
            var nodes = _nodes;
            if (nodes.Count < 2)
            {
                _statusMessage = null;
                return;
            }
            // Frames Home and Relative are defined by the home elevation, so without a home the
            // query is skipped and a warning is shown instead.
            if (!_hasHome)
            {
                _statusMessage = "홈 위치 없음 — 프로파일 기준 불확실";
                InvalidateVisual();
                return;
            }

            // 샘플 점 생성 (구간별 분할)
            var pts = new List<(double Lat, double Lon)>();
            var dists = new List<double>();
            double maxDist = nodes[^1].Distance;
            // A route whose points all share one position has no length to sample; this exit
            // leaves _statusMessage unchanged.
            if (maxDist <= 0) return;

            for (int i = 0; i < nodes.Count - 1; i++)
            {
                var a = nodes[i]; var b = nodes[i + 1];
                double segDist = b.Distance - a.Distance;
                // Example: a 250 m segment on a 1000 m route gets round(250 / 1000 × 100) = 25
                // samples; a 2 m segment still gets 1, so the total can differ slightly from
                // MaxSamples.
                int n = Math.Max(1, (int)Math.Round(segDist / maxDist * MaxSamples));
                double bearing = GeoUtils.BearingDegrees(a.Lat, a.Lon, b.Lat, b.Lon);
                for (int s = 0; s < n; s++)
                {
                    // t runs from 0 up to but not including 1, so each segment's start node is
                    // sampled exactly and its end node becomes the start of the next segment.
                    double t = (double)s / n;
                    double dist = segDist * t;
                    var (lat, lon) = GeoUtils.DestinationPoint(a.Lat, a.Lon, bearing, dist);
                    pts.Add((lat, lon));
                    dists.Add(a.Distance + dist);
                }
            }
            // 마지막 점 추가
            pts.Add((nodes[^1].Lat, nodes[^1].Lon));
            // The final node is appended separately, because the loop never reaches t = 1.
            dists.Add(nodes[^1].Distance);

            // The interim message is drawn while the query is pending; it is replaced or cleared
            // when the query finishes.
            _statusMessage = "지형 데이터 조회 중…";
            InvalidateVisual();

            double[] terrain;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which is required because the
                // code after it writes fields read by Render.
                terrain = await s_terrain.GetElevationsAsync(pts, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation means a newer schedule or a detach replaced this query, so it
                // returns silently and leaves the state to the newer work.
                return;
            }
            catch
            {
                _statusMessage = "지형 데이터 조회 실패";
                InvalidateVisual();
                return;
            }

            // Checked again because cancellation can arrive after the query completed without
            // throwing.
            if (ct.IsCancellationRequested) return;

            // Sample 0 lies on the first node, which is the home node here since a home is
            // required, so its elevation is the home elevation; a NaN is replaced with 0.
            double homeTerrain = terrain.Length > 0 && !double.IsNaN(terrain[0]) ? terrain[0] : 0;

            // 전 노드(Home 포함) 프레임별 AMSL 산출
            var nodeAmsl = new double[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                // Each node's distance matches a sample taken at that node, so the nearest sample
                // gives the terrain elevation directly under it.
                int si = NearestSampleIndex(dists, nodes[i].Distance);
                double terrainH = si >= 0 && si < terrain.Length ? terrain[si] : double.NaN;
                // Every node, home included, is brought into one AMSL frame before interpolation,
                // so nodes of mixed frames join into one continuous line.
                nodeAmsl[i] = ToAmsl(nodes[i], terrainH, homeTerrain);
            }

            // 샘플별 미션고도: 포함하는 노드 구간의 AMSL을 거리 비례로 선형 보간.
            var samples = new List<Sample>(pts.Count);
            bool anyCollision = false;
            int spanIdx = 0;
            for (int s = 0; s < pts.Count; s++)
            {
                double dist = dists[s];
                while (spanIdx < nodes.Count - 2 && dist > nodes[spanIdx + 1].Distance) spanIdx++;

                // The while loop above advances to the segment containing the sample but never
                // past the last segment, so the final sample interpolates on the last segment with
                // frac 1.
                var na = nodes[spanIdx];
                var nb = nodes[spanIdx + 1];
                double span = nb.Distance - na.Distance;
                // Zero-length segments get frac 0 to avoid division by zero; the clamp keeps
                // rounding error from extrapolating outside the segment.
                double frac = span > 1e-6 ? (dist - na.Distance) / span : 0;
                frac = Math.Clamp(frac, 0, 1);
                double missionAmsl = nodeAmsl[spanIdx] + (nodeAmsl[spanIdx + 1] - nodeAmsl[spanIdx]) * frac;

                double tAmsl = terrain[s];
                // A sample with unknown terrain (NaN) is never counted as a collision; a mission
                // line exactly at the terrain height is not one either.
                bool collision = !double.IsNaN(tAmsl) && missionAmsl < tAmsl;
                if (collision) anyCollision = true;
                samples.Add(new Sample(dist, tAmsl, missionAmsl, collision));
            }

            // All results are stored together, then the blink timer and status text are updated to
            // match the new collision state before the redraw.
            _samples = samples;
            _hasCollision = anyCollision;
            _terrainLoaded = true;
            UpdateBlinkTimer();
            _statusMessage = anyCollision ? "⚠ 지형 충돌 구간 있음" : null;
            InvalidateVisual();
        }

        /// <summary>
        /// 노드의 고도 기준(프레임)을 평균해수면(AMSL) 기준으로 변환.
        ///   Absolute : 이미 AMSL
        ///   Terrain  : GL 고도 → 지형표고(AMSL) 위로 환산
        ///   Home     : 홈 지형표고(AMSL) 그대로
        ///   Relative : 이륙(홈) 지형표고(AMSL) 위로 환산
        /// </summary>
        private static double ToAmsl(in Node n, double terrainAtNode, double homeTerrain)
        {
            // Frame names are compared without case; Home uses the home terrain and ignores the
            // node altitude, and a Terrain node with unknown local elevation falls back to the
            // home elevation.
            if (string.Equals(n.Frame, "Absolute", StringComparison.OrdinalIgnoreCase))
                return n.Altitude;
            if (string.Equals(n.Frame, "Terrain", StringComparison.OrdinalIgnoreCase))
                return (double.IsNaN(terrainAtNode) ? homeTerrain : terrainAtNode) + n.Altitude;
            if (string.Equals(n.Frame, "Home", StringComparison.OrdinalIgnoreCase))
                return homeTerrain;
            // Any frame not matched above, including Relative, is treated as height above home.
            // Example: home terrain 120 m and altitude 50 m give 170 m AMSL.
            return homeTerrain + n.Altitude; // Relative (및 기타)
        }

        /// <summary>
        /// Linear scan for the closest distance; returns -1 only for an empty list, and on equal
        /// distances keeps the earlier index.
        /// </summary>
        private static int NearestSampleIndex(List<double> dists, double target)
        {
            int best = -1; double bestDiff = double.MaxValue;
            for (int i = 0; i < dists.Count; i++)
            {
                double d = Math.Abs(dists[i] - target);
                if (d < bestDiff) { bestDiff = d; best = i; }
            }
            return best;
        }

        // ───────── 차트 렌더 ─────────

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var pos = e.GetPosition(this);
            // 레이아웃·값 변경 없이 조회되는 주기적 이동 이벤트이므로
            // 실제 x 좌표가 바뀐 경우에만 재렌더한다(툴팁 플리커 방지).
            if (_isMouseOver && Math.Abs(pos.X - _mouseX) < 0.5) return;
            // Movements under half a pixel return early above; this keeps the tooltip from
            // flickering without changing what is drawn.
            _mouseX = pos.X;
            _isMouseOver = true;
            InvalidateVisual();
            UpdateHoverLocation();
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // Clearing the hover state and raising null tells listeners that no profile position
            // is hovered any more.
            _isMouseOver = false;
            _mouseX = -1;
            InvalidateVisual();
            ProfileHoverLocationChanged?.Invoke(null);
        }

        /// <summary>
        /// Draws the background, the axes and grid, the terrain and mission lines (sampled AMSL
        /// when terrain is loaded, raw node altitudes otherwise), the collision highlight, the
        /// markers, the status text and the tooltip, in that order so later items paint on top.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            base.Render(context);

            var b = Bounds;
            double w = b.Width, h = b.Height;

            // 초소형 모드
            double pTop = h < 90 ? 2 : PaddingTop;
            // Small heights shrink the padding so the chart keeps usable space; below 110 px the
            // rotated axis label is also left out.
            double pBottom = h < 90 ? 6 : PaddingBottom;
            double pLeft = h < 110 ? 36 : PaddingLeft;
            double chartW = w - pLeft - PaddingRight;
            double chartH = h - pTop - pBottom;
            // Too little room to draw anything meaningful; nothing, not even the background, is
            // painted.
            if (chartW <= 4 || chartH <= 4) return;

            // 배경
            context.FillRectangle(ThemeBrush("SurfaceAltBrush", "#12121A"), new Rect(0, 0, w, h));

            var textBrush = ThemeBrush("TextSecondaryBrush", "#8A8A94");

            // Y축 라벨
            if (h >= 110)
            {
                // The label centre sits 12 px from the left edge and halfway down the chart area.
                DrawRotatedLabel(context, "AMSL 고도(m)", textBrush, 12, pTop + chartH / 2);
            }

            var nodes = _nodes;
            // At least two nodes are needed to form a segment; otherwise only a placeholder
            // message is shown.
            if (nodes.Count < 2)
            {
                var ph = new FormattedText("경로 없음 (Waypoint를 추가하세요)", CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, LabelTypeface, 12, textBrush);
                context.DrawText(ph, new Point(pLeft + chartW / 2 - ph.Width / 2, pTop + chartH / 2 - 8));
                return;
            }

            double maxDist = nodes[^1].Distance;
            // A route with zero length is given 1 m so XOf never divides by zero; all nodes then
            // sit at the left edge.
            if (maxDist <= 0) maxDist = 1;

            // 고도 스케일 범위 (AMSL): 미션 노드 + 지형 샘플
            double vMin = double.MaxValue, vMax = double.MinValue;
            // The range starts from the raw node altitudes and, once terrain is loaded, widens to
            // cover every terrain and mission AMSL sample.
            foreach (var n in nodes)
            {
                double a = n.Altitude;
                if (a < vMin) vMin = a;
                if (a > vMax) vMax = a;
            }
            if (_terrainLoaded)
            {
                foreach (var s in _samples)
                {
                    if (!double.IsNaN(s.TerrainAmsl))
                    {
                        if (s.TerrainAmsl < vMin) vMin = s.TerrainAmsl;
                        if (s.TerrainAmsl > vMax) vMax = s.TerrainAmsl;
                    }
                    if (s.MissionAmsl < vMin) vMin = s.MissionAmsl;
                    if (s.MissionAmsl > vMax) vMax = s.MissionAmsl;
                }
            }

            // This fallback gives a 0–1 range when no value was found.
            if (vMin == double.MaxValue) { vMin = 0; vMax = 1; }
            double vRange = vMax - vMin;
            // A flat profile gets at least 1 m of range so the y mapping does not divide by zero.
            if (vRange < 1) { vRange = 1; vMax = vMin + 1; }

            // Example: values 100–300 m give a range of 200, padding of 30 and an axis from 70 to
            // 330 m.
            double vPad = vRange * 0.15;
            double vLo = vMin - vPad, vHiV = vMax + vPad;
            double rangeV = vHiV - vLo;

            // Distance maps left to right across the chart width; altitude is inverted so higher
            // values sit nearer the top.
            double XOf(double dist) => pLeft + dist / maxDist * chartW;
            // Y축: 고도(m) → 픽셀 (상단 고도가 큰 값)
            double YOf(double alt) => pTop + (1 - (alt - vLo) / rangeV) * chartH;

            // 그리드 + 고도 축
            double vStep = NiceStep(rangeV / 4);
            // Gridlines start at the first multiple of the step at or above the lower bound.
            // Example: range 260 gives NiceStep(65) = 50, so lines fall at 100, 150 and so on up
            // to 300.
            for (double vp = Math.Ceiling(vLo / vStep) * vStep; vp <= vHiV + 1e-6; vp += vStep)
            {
                double yp = YOf(vp);
                context.DrawLine(GridPen, new Point(pLeft, yp), new Point(pLeft + chartW, yp));
                var lbl = new FormattedText(vp.ToString("0.#", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, LabelTypeface, 10, textBrush);
                context.DrawText(lbl, new Point(pLeft - lbl.Width - 3, yp - lbl.Height / 2));
            }

            // ── 지형선 면 채우기 (지형~차트 하단) ──
            if (_terrainLoaded && _samples.Count >= 2)
            {
                {
                    var terrainFill = new StreamGeometry();
                    using (var gctx = terrainFill.Open())
                    {
                        double firstDistSys = _samples[0].Distance;
                        double firstXTer = XOf(firstDistSys);
                        // The closed figure runs from the chart bottom up along the terrain and
                        // back down, so the area under the ground is filled.
                        gctx.BeginFigure(new Point(firstXTer, pTop + chartH), true);
                        foreach (var s in _samples)
                        {
                            // A sample with unknown terrain drops to the chart bottom, leaving a
                            // gap in the filled area.
                            double ty = double.IsNaN(s.TerrainAmsl) ? pTop + chartH : YOf(s.TerrainAmsl);
                            gctx.LineTo(new Point(XOf(s.Distance), ty));
                        }
                        gctx.LineTo(new Point(XOf(_samples[_samples.Count - 1].Distance), pTop + chartH));
                        gctx.EndFigure(true);
                    }
                    context.DrawGeometry(TerrainFillBrush, null, terrainFill);

                    // 지형 라인
                    for (int a = 1; a < _samples.Count; a++)
                    {
                        // Line segments touching an unknown terrain sample are skipped instead of
                        // being joined across the gap.
                        if (double.IsNaN(_samples[a - 1].TerrainAmsl) || double.IsNaN(_samples[a].TerrainAmsl)) continue;
                        context.DrawLine(TerrainPen,
                            new Point(XOf(_samples[a - 1].Distance), YOf(_samples[a - 1].TerrainAmsl)),
                            new Point(XOf(_samples[a].Distance), YOf(_samples[a].TerrainAmsl)));
                    }

                    // ── 미션 고도선 ──
                    for (int a = 1; a < _samples.Count; a++)
                    {
                        // The mission line is drawn for every sample pair; its AMSL value is
                        // always defined, even where the terrain is not.
                        context.DrawLine(MissionLinePen,
                            new Point(XOf(_samples[a - 1].Distance), YOf(_samples[a - 1].MissionAmsl)),
                            new Point(XOf(_samples[a].Distance), YOf(_samples[a].MissionAmsl)));
                    }

                    // 충돌 구간 (빨간 하이라이트)
                    if (_hasCollision && _blinkOn)
                    {
                        // Drawn only on the visible phase of the blink, so the red band and line
                        // flash while a collision exists.
                        for (int a = 1; a < _samples.Count; a++)
                        {
                            var p0 = _samples[a - 1]; var p1 = _samples[a];
                            // A segment is highlighted when either of its ends is in collision, so
                            // the red band covers the crossing into and out of the ground.
                            if (!p0.Collision && !p1.Collision) continue;
                            double x0 = XOf(p0.Distance), x1 = XOf(p1.Distance);
                            // The width is at least 1 px so a single narrow segment still shows.
                            context.FillRectangle(CollisionFillBrush, new Rect(x0, pTop, Math.Max(1, x1 - x0), chartH));
                            context.DrawLine(CollisionPen,
                                new Point(x0, YOf(p0.MissionAmsl)),
                                new Point(x1, YOf(p1.MissionAmsl)));
                        }
                    }
                }
            }
            else
            {
                // 지형 미조회 시: 미션선만
                var filled = new StreamGeometry();
                using (var gctx = filled.Open())
                {
                    // Without terrain, the filled area and the line use the raw node altitudes in
                    // their own frames, not AMSL.
                    gctx.BeginFigure(new Point(XOf(nodes[0].Distance), pTop + chartH), true);
                    foreach (var n in nodes)
                        gctx.LineTo(new Point(XOf(n.Distance), YOf(n.Altitude)));
                    gctx.LineTo(new Point(XOf(nodes[nodes.Count - 1].Distance), pTop + chartH));
                    gctx.EndFigure(true);
                }
                context.DrawGeometry(MissionFillBrush, null, filled);

                for (int a = 1; a < nodes.Count; a++)
                {
                    context.DrawLine(MissionLinePen,
                        new Point(XOf(nodes[a - 1].Distance), YOf(nodes[a - 1].Altitude)),
                        new Point(XOf(nodes[a].Distance), YOf(nodes[a].Altitude)));
                }
            }

            // ── 웨이포인트 마커 + 번호 ──
            var surface = ThemeBrush("SurfaceDeepBrush", "#0B0B10");
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                double xp = XOf(n.Distance);
                // 샘플이 있으면 같은 거리의 미션AMSL 사용, 없으면 노드 고도
                double alt = n.Altitude;
                // With terrain loaded, markers sit on the AMSL line at the nearest sample, so they
                // align with the drawn mission line rather than the raw altitude.
                if (_terrainLoaded)
                {
                    int si = NearestSampleIndexInDrawn(n.Distance);
                    if (si >= 0) alt = _samples[si].MissionAmsl;
                }
                double yp = YOf(alt);

                // Only the first node with frame "Home" gets the square H marker; every other node
                // gets a circle labelled with its sequence number.
                if (i == 0 && string.Equals(n.Frame, "Home", StringComparison.OrdinalIgnoreCase))
                {
                    var r = new Rect(xp - 7, yp - 7, 14, 14);
                    context.FillRectangle(HomeNodeBrush, r, 3);
                    var hl = new FormattedText("H", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        BoldTypeface, 10, surface);
                    context.DrawText(hl, new Point(xp - hl.Width / 2, yp - hl.Height / 2));
                }
                else
                {
                    context.DrawEllipse(NodeBrush, null, new Point(xp, yp), 7, 7);
                    var nl = new FormattedText(n.Sequence.ToString(), CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, BoldTypeface, 9, surface);
                    context.DrawText(nl, new Point(xp - nl.Width / 2, yp - nl.Height / 2));
                }
            }

            // ── 상태 메시지 ──
            if (!string.IsNullOrEmpty(_statusMessage))
            {
                // The status text turns to the warning colour whenever a collision is present.
                var statusBrush = _hasCollision ? WarnTextBrush : textBrush;
                var statusText = new FormattedText(_statusMessage, CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, BoldTypeface, 11, statusBrush);
                context.DrawText(statusText, new Point(pLeft + 6, 14));
            }

            // ── 툴팁 ──
            if (_isMouseOver && _mouseX >= pLeft && _mouseX <= pLeft + chartW)
            {
                // The pointer x position maps back to a distance along the route with the same
                // scale as XOf.
                double hoverDist = (_mouseX - pLeft) / chartW * maxDist;
                context.DrawLine(CrosshairPen, new Point(_mouseX, pTop), new Point(_mouseX, pTop + chartH));

                string tipText;
                if (_terrainLoaded && _samples.Count > 0)
                {
                    // The sample count is checked above, so the nearest index is always valid
                    // here.
                    int si = NearestSampleIndexInDrawn(hoverDist);
                    var s = _samples[si];
                    // Clearance is mission AMSL minus terrain AMSL; a negative value matches a
                    // collision sample, and an unknown terrain omits the terrain and clearance
                    // fields.
                    double clearance = double.IsNaN(s.TerrainAmsl) ? double.NaN : s.MissionAmsl - s.TerrainAmsl;
                    tipText = double.IsNaN(clearance)
                        ? $"거리 {s.Distance:0} m  ·  임무 {s.MissionAmsl:0.#} m"
                        : $"거리 {s.Distance:0} m  ·  임무 {s.MissionAmsl:0.#} m  ·  지형 {s.TerrainAmsl:0.#} m  ·  여유 {clearance:0.#} m";
                }
                else
                {
                    tipText = $"거리 {hoverDist:0} m";
                }

                var tip = new FormattedText(tipText, CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, LabelTypeface, 11, ThemeBrush("TextPrimaryBrush", "#E1E1E6"));
                double tw = tip.Width + 14, th = tip.Height + 8;
                double tx = _mouseX + 10;
                // The tooltip flips to the left of the pointer when it would run past the chart's
                // right edge.
                if (tx + tw > pLeft + chartW) tx = _mouseX - tw - 10;
                double ty = 16;

                context.FillRectangle(ThemeBrush("SurfaceBrush", "#1E1E22"), new Rect(tx, ty, tw, th), 5);
                var border = ThemeBrush("PanelBorderBrush", "#2D2D35");
                // The pen is reused while the theme returns the same brush instance; a fallback
                // brush is a new instance on each call, so in that case the pen is rebuilt every
                // frame.
                if (_tooltipBorderPen is null || !ReferenceEquals(_tooltipBorderPen.Brush, border))
                    _tooltipBorderPen = new Pen(border, 1);
                context.DrawRectangle(_tooltipBorderPen, new Rect(tx, ty, tw, th), 5);
                context.DrawText(tip, new Point(tx + 7, ty + 4));
            }
        }

        /// <summary>
        /// Same nearest-distance search as NearestSampleIndex but over the stored samples; returns
        /// -1 when there are none.
        /// </summary>
        private int NearestSampleIndexInDrawn(double dist)
        {
            int best = -1; double bestDiff = double.MaxValue;
            for (int i = 0; i < _samples.Count; i++)
            {
                double d = Math.Abs(_samples[i].Distance - dist);
                if (d < bestDiff) { bestDiff = d; best = i; }
            }
            return best;
        }

        private void DrawRotatedLabel(DrawingContext context, string text, IBrush brush, double x, double centerY)
        {
            var tw = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelTypeface, 10, brush);
            // The text is first centred on the origin, then rotated a quarter turn
            // counter-clockwise, then moved to (x, centerY), so it reads bottom to top centred on
            // that point.
            using (context.PushTransform(Matrix.CreateTranslation(-tw.Width / 2, -tw.Height / 2)
                              * Matrix.CreateRotation(-Math.PI / 2)
                              * Matrix.CreateTranslation(x, centerY)))
            {
                context.DrawText(tw, new Point(0, 0));
            }
        }

        private static double NiceStep(double raw)
        {
            // Rounds a raw step to 1, 2, 5 or 10 times a power of ten; a non-positive input
            // returns 1.
            if (raw <= 0) return 1;
            double exp = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double frac = raw / exp;
            // Example: raw 65 gives exp 10 and frac 6.5, which is below 7, so the step is 5 × 10 =
            // 50.
            double nice = frac < 1.5 ? 1 : frac < 3 ? 2 : frac < 7 ? 5 : 10;
            return nice * exp;
        }

        private IBrush ThemeBrush(string key, string fallback)
        {
            // Looks the key up for the current theme variant and uses it only if it is a brush;
            // otherwise a new solid brush is built from the fallback colour.
            if (this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush)
                return brush;
            return new SolidColorBrush(Color.Parse(fallback));
        }
    }
}
