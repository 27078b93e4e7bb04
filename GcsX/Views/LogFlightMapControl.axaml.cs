/*
 * Shows a logged flight on a Mapsui map inside an Avalonia control. A base tile layer sits under
 * three writable layers: the altitude-coloured track with start and end markers, the planned
 * waypoints, and a time cursor. The control follows its DataContext as a LogAnalysisViewModel and
 * rebuilds every feature when FlightDataReady fires. The zoom-to-fit is deferred through
 * _pendingFit until layout gives the control a usable size. A slider maps elapsed flight time to a
 * track point by binary search, moves the cursor there, and hands the time back to the view model.
 * The control also exports the track as KML or GPX and persists the dragged strip height and
 * message column width through the Main view model's app config.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using GcsX.Utils;
using GcsX.ViewModels;
using Mapsui;
using Mapsui.Animations;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Avalonia;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GcsX.Views
{
    public partial class LogFlightMapControl : UserControl
    {
        /// <summary>
        /// Holds the altitude-coloured track segments and the start and end markers; the
        /// constructor fills these layer fields through InitMap before any handler can run.
        /// </summary>
        private WritableLayer? _pathLayer;
        private WritableLayer? _waypointLayer;
        private WritableLayer? _cursorLayer;
        /// <summary>
        /// The one marker OnScrub moves. Each Rebuild creates it again, and it stays null when the
        /// path is empty, which turns OnScrub into a no-op.
        /// </summary>
        private PointFeature? _cursorFeature;
        private TileLayer? _baseLayer;
        /// <summary>
        /// The view model currently subscribed to. OnDataContextChanged detaches the previous one
        /// before replacing it, so an old instance can no longer trigger Rebuild.
        /// </summary>
        private LogAnalysisViewModel? _viewModel;
        /// <summary>
        /// Set by Rebuild. TryFit clears it once the map has been fitted, or once there turns out
        /// to be no path to fit.
        /// </summary>
        private bool _pendingFit;
        /// <summary>
        /// Pixel height of the strip row, applied only while the view model reports scrub state;
        /// zero height is used otherwise.
        /// </summary>
        private double _stripHeight = LogFlightStripLayout.DefaultHeight;
        /// <summary>
        /// Passed to MapTileSource.CreateLayer with _layerType whenever the base tile layer is
        /// built or replaced.
        /// </summary>
        private MapProvider _provider;
        private MapLayerType _layerType;

        // Row/column indices in LogFlightMapControl.axaml.
        private const int StripRowIndex = 2;
        /// <summary>
        /// Column indices in StripGrid. The filler column sits before the message column, and the
        /// two trade the leftover width depending on whether the message width is pinned.
        /// </summary>
        private const int MessageFillerColumnIndex = 3;
        private const int MessageColumnIndex = 5;
        /// <summary>
        /// A positive value pins the message column to that many pixels; see
        /// ApplyMessageColumnWidth for how the grid uses it.
        /// </summary>
        private double _messageWidth;      // 0 = 자동(내용에 맞춤)

        /// <summary>
        /// The map layers are created once, here. SizeChanged retries the deferred fit because the
        /// first Rebuild can arrive before the control has been laid out.
        /// </summary>
        public LogFlightMapControl()
        {
            InitializeComponent();
            InitMap();

            DataContextChanged += OnDataContextChanged;
            SizeChanged += (_, _) => TryFit();
        }

        private void InitMap()
        {
            // CreateLayer may return null. The map then starts without a base layer, and a later
            // SetLayer inserts one at index 0.
            _baseLayer = MapTileSource.CreateLayer(_provider, _layerType);
            if (_baseLayer != null)
            {
                Map.Map.Layers.Add(_baseLayer);
            }

            // With no layer-level style, features draw only with the styles attached to them by
            // the Add helpers.
            _pathLayer = new WritableLayer { Name = "Flight Path", Style = null };
            _waypointLayer = new WritableLayer { Name = "Waypoints", Style = null };
            _cursorLayer = new WritableLayer { Name = "Time Cursor", Style = null };
            // Each Add goes on top of the earlier layers, so the final order from bottom to top is
            // base, path, waypoints, cursor. Insertion order here decides which layer draws over
            // which.
            Map.Map.Layers.Add(_pathLayer);
            Map.Map.Layers.Add(_waypointLayer);
            Map.Map.Layers.Add(_cursorLayer);
        }

        /// <summary>
        /// Both buttons share ExportAsync. The format string becomes the file extension, picks the
        /// dialog text and file filter, and selects the exporter.
        /// </summary>
        private async void OnExportKmlClick(object? sender, RoutedEventArgs e) => await ExportAsync("kml");
        private async void OnExportGpxClick(object? sender, RoutedEventArgs e) => await ExportAsync("gpx");

        /// <summary>
        /// Export the GPS track through the platform save dialog. KML and GPX come
        /// out of the same path, so they can never disagree.
        /// </summary>
        private async Task ExportAsync(string format)
        {
            if (_viewModel == null) return;

            List<GeoPoint> path = _viewModel.FlightPath;
            // A line needs at least two points. With fewer, only a status message is shown and no
            // dialog opens.
            if (path.Count < 2)
            {
                _viewModel.StatusText = "내보낼 GPS 궤적이 없습니다.";
                return;
            }

            TopLevel? topLevel = TopLevel.GetTopLevel(this);
            // With no top-level window or storage provider there is no dialog to show, so the
            // export silently does nothing.
            if (topLevel?.StorageProvider is not { } storage) return;

            string baseName = Path.GetFileNameWithoutExtension(_viewModel.FileName);
            // For example, a FileName of "log01.bin" gives "log01" and a suggested "log01.kml"; an
            // empty or whitespace name falls back to "flight".
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "flight";

            try
            {
                IStorageFile? file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = format == "kml" ? "Export flight path as KML" : "Export flight path as GPX",
                    DefaultExtension = format,
                    ShowOverwritePrompt = true,
                    SuggestedFileName = baseName + "." + format,
                    FileTypeChoices = new[]
                    {
                        format == "kml"
                            ? new FilePickerFileType("Google Earth KML") { Patterns = new[] { "*.kml" } }
                            : new FilePickerFileType("GPS Exchange (GPX)") { Patterns = new[] { "*.gpx" } }
                    }
                });

                // Null means the dialog was dismissed, so nothing is written and the status text
                // is left unchanged.
                if (file == null) return;   // user cancelled

                // GPX also receives the log start time converted to UTC; KML gets only the points
                // and the name.
                string content = format == "kml"
                    ? FlightTrackExporter.ToKml(path, baseName)
                    : FlightTrackExporter.ToGpx(path, baseName, _viewModel.LogStartDateTime.ToUniversalTime());

                // UTF-8 without BOM: both parsers accept it, and a BOM renders as a stray glyph in some tools.
                await using Stream stream = await file.OpenWriteAsync();
                // The writer is declared after the stream, so it is disposed first and flushes its
                // text before the stream closes.
                await using StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                await writer.WriteAsync(content);

                // Reports the upper-cased format, the saved file name and the point count with
                // group separators, for example 12,345.
                _viewModel.StatusText = $"{format.ToUpperInvariant()} 저장 완료: {file.Name} ({path.Count:N0}개 지점)";
            }
            catch (Exception ex)
            {
                // A failure in the picker, the exporter or the write ends up here as status text
                // instead of escaping the async void click handler.
                _viewModel.StatusText = format.ToUpperInvariant() + " 저장 실패: " + ex.Message;
            }
        }

        private void OnStreetClick(object? sender, RoutedEventArgs e) => SetLayer(MapLayerType.Street);
        private void OnSatelliteClick(object? sender, RoutedEventArgs e) => SetLayer(MapLayerType.Satellite);
        private void OnHybridClick(object? sender, RoutedEventArgs e) => SetLayer(MapLayerType.Hybrid);

        private void SetLayer(MapLayerType type)
        {
            // The chosen type is recorded even when CreateLayer returns null; in that case the
            // current base layer stays in place.
            _layerType = type;
            TileLayer? newLayer = MapTileSource.CreateLayer(_provider, type);
            if (newLayer == null) return;

            var layers = Map.Map.Layers;
            if (_baseLayer != null && layers.Contains(_baseLayer)) layers.Remove(_baseLayer);
            // Index 0 keeps the tiles beneath the path, waypoint and cursor layers that InitMap
            // added above them.
            layers.Insert(0, newLayer, 0);
            _baseLayer = newLayer;

            // Data is refreshed so the new tile layer fetches tiles for the current viewport, then
            // the map is redrawn.
            Map.RefreshData(ChangeType.Continuous);
            Map.RefreshGraphics();
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            if (_viewModel != null)
            {
                // Detaching both handlers first means a DataContext switch never leaves two view
                // models driving this control.
                _viewModel.FlightDataReady -= Rebuild;
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            _viewModel = DataContext as LogAnalysisViewModel;
            if (_viewModel != null)
            {
                _viewModel.FlightDataReady += Rebuild;
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                // Layout sizes are restored from the new view model before any Rebuild, so the
                // strip row matches its scrub state from the start.
                RestoreStripHeight();
                RestoreMessageWidth();
                // Tab 보호로 이 컨트롤이 처음 만들어지기 전에 데이터가 준비됐다면 지금 그림.
                if (_viewModel.HasFlightPath) Rebuild();
            }
        }

        /// <summary>
        /// Only HasScrubState matters here; every other property change is ignored.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 스크럽 상태가 바뀌면 strip 행 높이도 맞춘다.
            if (e.PropertyName == nameof(LogAnalysisViewModel.HasScrubState)) ApplyStripRowHeight();
        }

        // === 시간 측정 strip 높이 ===

        private void RestoreStripHeight()
        {
            // Uses DefaultHeight when there is no view model or Main, and passes either value
            // through LogFlightStripLayout.Normalize.
            _stripHeight = LogFlightStripLayout.Normalize(_viewModel?.Main?.LogFlightStripHeight
                                                          ?? LogFlightStripLayout.DefaultHeight);
            ApplyStripRowHeight();
        }

        /// <summary>스크럽 상태가 생기면 strip을 펼치고, 없으면 접는다.</summary>
        private void ApplyStripRowHeight()
        {
            // Leaves the grid untouched if it has fewer rows than the strip index expects.
            if (LayoutRoot.RowDefinitions.Count <= StripRowIndex) return;
            bool show = _viewModel?.HasScrubState ?? false;
            RowDefinition row = LayoutRoot.RowDefinitions[StripRowIndex];
            // MinHeight is zeroed together with Height; otherwise the minimum would keep a hidden
            // row open.
            row.MinHeight = show ? LogFlightStripLayout.MinHeight : 0;
            row.Height = new GridLength(show ? _stripHeight : 0, GridUnitType.Pixel);
        }

        private void OnStripSplitterDragCompleted(object? sender, VectorEventArgs e)
        {
            var main = _viewModel?.Main;
            if (main == null || LayoutRoot.RowDefinitions.Count <= StripRowIndex) return;

            RowDefinition row = LayoutRoot.RowDefinitions[StripRowIndex];
            // An absolute row height is taken as it stands; any other row height falls back to the
            // border's measured height. The result is kept in _stripHeight, so the next time the
            // strip opens it has the dragged size.
            double actual = row.Height.IsAbsolute ? row.Height.Value : StripBorder.Bounds.Height;
            _stripHeight = LogFlightStripLayout.Normalize(actual);
            main.LogFlightStripHeight = _stripHeight;
            main.SaveAppConfig();
        }

        // Info/Status | Message 경계는 strip 높이와 달리 사용자가 드래그하기 전엔 "자동"이다.
        private void RestoreMessageWidth()
        {
            // A missing Main gives 0, which keeps the message column automatic.
            _messageWidth = LogFlightStripLayout.NormalizeMessageWidth(_viewModel?.Main?.LogFlightMessageWidth ?? 0);
            ApplyMessageColumnWidth();
        }

        private void ApplyMessageColumnWidth()
        {
            ColumnDefinitions columns = StripGrid.ColumnDefinitions;
            // Leaves the grid untouched if it has fewer columns than the message index expects.
            if (columns.Count <= MessageColumnIndex) return;

            bool pinned = _messageWidth > 0;
            // 남는 폭을 가져가는 건 한쪽뿐이다. 핀이 없으면 Message가 가져가고,
            // 핀이 있으면 그 앞의 빈 칸이 가져가며 Message는 고정 폭이 된다.
            columns[MessageFillerColumnIndex].Width = pinned ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            // For example, with _messageWidth 320 the filler is 1* and Message is 320 px; with 0
            // the filler is Auto and Message is 1*.
            columns[MessageColumnIndex].Width = pinned
                ? new GridLength(_messageWidth, GridUnitType.Pixel)
                : new GridLength(1, GridUnitType.Star);
        }

        private void OnMessageSplitterDragCompleted(object? sender, VectorEventArgs e)
        {
            var main = _viewModel?.Main;
            if (main == null || StripGrid.ColumnDefinitions.Count <= MessageColumnIndex) return;

            ColumnDefinition column = StripGrid.ColumnDefinitions[MessageColumnIndex];
            // Uses the pixel width if the column is already pinned, otherwise the border's
            // rendered width.
            double actual = column.Width.IsAbsolute ? column.Width.Value : MessageBorder.Bounds.Width;
            _messageWidth = LogFlightStripLayout.NormalizeMessageWidth(actual);
            ApplyMessageColumnWidth();   // 표준 폭 이하로 끌었으면 핀을 풀고 다시 자동으로
            // The normalized value is stored, possibly 0, so an unpinned column is also saved as
            // automatic.
            main.LogFlightMessageWidth = _messageWidth;
            main.SaveAppConfig();
        }

        private void Rebuild()
        {
            // Does nothing until the layers exist and a view model is attached.
            if (_pathLayer == null || _waypointLayer == null || _viewModel == null) return;

            _pathLayer.Clear();
            _waypointLayer.Clear();
            _cursorLayer?.Clear();
            // Cleared together with the layers so OnScrub cannot move a marker that is no longer
            // on the map.
            _cursorFeature = null;

            var path = _viewModel.FlightPath;
            // A path of zero or one point gets no track and no endpoints. Waypoints are still
            // drawn, and the cursor is drawn whenever at least one point exists.
            if (path.Count > 1)
            {
                AddAltitudeColouredTrack(path);
                AddEndpoint(path[0], "출발", "#33C481");
                AddEndpoint(path[path.Count - 1], "종료", "#FF4F5E");
            }
            AddWaypoints(_viewModel.Waypoints);
            AddTimeCursor(path);
            _pathLayer.DataHasChanged();
            _waypointLayer.DataHasChanged();
            _cursorLayer?.DataHasChanged();

            if (TimeScrub != null)
            {
                TimeScrub.Value = 0;
                // The slider range is the flight duration in seconds. For example, times from 100
                // to 460 give Maximum 360. The 0.001 floor keeps a positive range when all
                // timestamps are equal, and a path of fewer than two points gets a range of 1.
                TimeScrub.Maximum = path.Count > 1
                    ? Math.Max(path[^1].TimeS - path[0].TimeS, 0.001)
                    : 1;
            }
            // Resets the readout to the first point, or to a default point when the path is empty.
            UpdateScrubReadout(path.Count > 0 ? path[0] : default);

            if (AltLegendMax != null) AltLegendMax.Text = $"{_altLegendMax:0} m";
            if (AltLegendMin != null) AltLegendMin.Text = $"{_altLegendMin:0} m";

            // Requests a fit; TryFit may postpone it until the control has a real size.
            _pendingFit = true;
            TryFit();
        }

        // === 고도 색 궤적 ===

        private double _altLegendMin;
        /// <summary>
        /// Set by AddAltitudeColouredTrack and shown in the legend by Rebuild.
        /// </summary>
        private double _altLegendMax;

        private void AddAltitudeColouredTrack(IReadOnlyList<GeoPoint> path)
        {
            if (_pathLayer == null) return;

            // The first pass finds the altitude span, which BandOf needs before any segment can be
            // coloured.
            double minAlt = double.MaxValue, maxAlt = double.MinValue;
            foreach (var p in path)
            {
                if (p.AltM < minAlt) minAlt = p.AltM;
                if (p.AltM > maxAlt) maxAlt = p.AltM;
            }

            // Scales altitude into a ramp index. For example, with a ramp of 5 colours, min 100 m
            // and max 300 m, 200 m gives 2.5, truncated to band 2. 300 m gives 5, which the clamp
            // brings down to 4.
            int BandOf(GeoPoint p) =>
                Math.Clamp((int)((p.AltM - minAlt) / (maxAlt - minAlt) * AltitudeRamp.Length),
                           0, AltitudeRamp.Length - 1);

            // Consecutive points in the same altitude band are batched into one
            // feature, so the layer stays small even for long logs.
            if (maxAlt - minAlt < 1)
            {
                // Level flight: one run.
                var all = new GeometryFeature(new LineString(path.Select(ToCoordinate).ToArray()));
                // A spread under 1 m would make BandOf divide by a tiny or zero span, so the whole
                // path is drawn as one line in ramp colour 1.
                all.Styles.Add(new VectorStyle { Line = new Pen(AltitudeRamp[1], 3) });
                _pathLayer.Add(all);
                _altLegendMin = minAlt;
                _altLegendMax = maxAlt;
                return;
            }

            // The current run always starts with one coordinate, so any flushed run has at least
            // two.
            var batch = new List<Coordinate> { ToCoordinate(path[0]) };
            int band = BandOf(path[0]);

            for (int i = 1; i < path.Count; i++)
            {
                var p = path[i];
                int b = BandOf(p);
                batch.Add(ToCoordinate(p));

                // A run is flushed when the band changes or the last point is reached, and it is
                // drawn in the band it started in. For example, bands 0, 0, 1 produce one feature
                // over points 0 to 2 in colour 0.
                if (b != band || i == path.Count - 1)
                {
                    if (batch.Count > 1)
                    {
                        var feature = new GeometryFeature(new LineString(batch.ToArray()));
                        feature.Styles.Add(new VectorStyle { Line = new Pen(AltitudeRamp[band], 3) });
                        _pathLayer.Add(feature);
                    }
                    // Start the next run at this point so the track has no seams.
                    batch = new List<Coordinate> { ToCoordinate(p) };
                    band = b;
                }
            }

            _altLegendMin = minAlt;
            _altLegendMax = maxAlt;
        }

        /// <summary>
        /// Projects lon/lat to spherical-mercator metres, the same projection every feature here
        /// and FitTo use.
        /// </summary>
        private static Coordinate ToCoordinate(GeoPoint p)
        {
            var m = SphericalMercator.FromLonLat(p.Lon, p.Lat);
            return new Coordinate(m.x, m.y);
        }

        private void AddTimeCursor(IReadOnlyList<GeoPoint> path)
        {
            if (_cursorLayer == null || path.Count == 0) return;
            // The cursor starts at the first track point, matching the slider reset to 0 in
            // Rebuild.
            var m = SphericalMercator.FromLonLat(path[0].Lon, path[0].Lat);
            _cursorFeature = new PointFeature(new MPoint(m.x, m.y));
            _cursorFeature.Styles.Add(new SymbolStyle
            {
                SymbolType = SymbolType.Ellipse,
                SymbolScale = 0.7,
                Fill = new Brush(Color.FromArgb(220, 233, 30, 180)),   // magenta
                Outline = new Pen(Color.White, 2),
            });
            _cursorLayer.Add(_cursorFeature);
        }

        /// <summary>Drag the slider and the aircraft marker moves along the track.</summary>
        private void OnScrub(object? sender, RangeBaseValueChangedEventArgs e)
        {
            // Without a cursor or a path there is nothing to move.
            if (_viewModel == null || _cursorFeature == null || _cursorLayer == null) return;
            var path = _viewModel.FlightPath;
            if (path.Count == 0) return;

            // The slider value is elapsed seconds, not a row, so it is converted to the last point
            // at or before that time.
            GeoPoint p = path[IndexAtElapsed(path, TimeScrub.Value)];

            var m = SphericalMercator.FromLonLat(p.Lon, p.Lat);
            _cursorFeature.Point.X = m.x;
            _cursorFeature.Point.Y = m.y;
            // Only the cursor layer is marked changed; redrawing graphics is enough because the
            // other layers keep their data.
            _cursorLayer.DataHasChanged();
            Map.RefreshGraphics();

            // The readout shows the snapped point's time rather than the raw slider value.
            UpdateScrubReadout(p);

            // Hand the ViewModel a *time*, not a row.
            _viewModel.UpdateScrubState(TimeScrub.Value);
        }

        /// <summary>
        /// The flight-relative time runs 0 → flight duration, but FlightPath carries absolute log
        /// times, so look in absolute terms and report the row's position in the track.
        /// </summary>
        private static int IndexAtElapsed(IReadOnlyList<GeoPoint> path, double elapsedSeconds)
        {
            // For example, times 100, 101, 103 and 106 with 4.5 s elapsed give a target of 104.5,
            // and the search returns index 2 (time 103).
            double target = path[0].TimeS + elapsedSeconds;

            // The track is in log order, so its times step forward monotonically.
            int lo = 0, hi = path.Count - 1, best = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                // On a match the search keeps moving right, which finds the last point not later
                // than the target.
                if (path[mid].TimeS <= target)
                {
                    best = mid;
                    lo = mid + 1;
                }
                else hi = mid - 1;
            }
            return best;
        }

        private void UpdateScrubReadout(GeoPoint p)
        {
            if (ScrubReadout == null || _viewModel == null) return;
            var path = _viewModel.FlightPath;
            // Elapsed time is measured from the first track point, and negative values are clamped
            // to zero.
            double t = path.Count > 0 ? p.TimeS - path[0].TimeS : 0;
            TimeSpan ts = TimeSpan.FromSeconds(Math.Max(0, t));
            // For example, 125.4 s at 312 m reads "02:05  ·  312 m MSL". Minutes are not wrapped
            // into hours, so 61 minutes shows as 61.
            ScrubReadout.Text = $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}  ·  {p.AltM:0} m MSL";
        }

        // Fit often runs before Bounds is real (e.g. the tab is the MainWindow initial tab),
        // so retry from layout/data notifications until the control has a size.
        private void TryFit()
        {
            if (!_pendingFit || _viewModel == null) return;
            // Below 50 px in either direction the fit stays pending, and a later SizeChanged or
            // Rebuild retries it.
            if (Bounds.Width < 50 || Bounds.Height < 50) return;
            if (!_viewModel.HasFlightPath)
            {
                // With no path there is nothing to fit, so the request is dropped instead of
                // retried.
                _pendingFit = false;
                return;
            }
            FitTo(_viewModel.FlightPath, _viewModel.Waypoints);
            Map.RefreshData(ChangeType.Continuous);
            Map.RefreshGraphics();
            _pendingFit = false;
        }

        /// <summary>
        /// Draws a filled dot with a text label above it. The label text and colour come from
        /// Rebuild.
        /// </summary>
        private void AddEndpoint(GeoPoint p, string label, string colorHex)
        {
            var m = SphericalMercator.FromLonLat(p.Lon, p.Lat);
            var f = new PointFeature(new MPoint(m.x, m.y));
            f.Styles.Add(new SymbolStyle
            {
                SymbolType = SymbolType.Ellipse,
                SymbolScale = 0.55,
                Fill = new Brush(MapColor.Parse(colorHex)),
                Outline = new Pen(Color.White, 2),
            });
            f.Styles.Add(new LabelStyle
            {
                Text = label,
                ForeColor = Color.White,
                BackColor = new Brush(Color.FromArgb(160, 20, 20, 24)),
                Font = new Font { Size = 10 },
                HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center,
                VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Top,
                Offset = new Offset(0, -12),
            });
            // Endpoints share the path layer, so they are cleared and refreshed together with the
            // track.
            _pathLayer.Add(f);
        }

        private void AddWaypoints(IReadOnlyList<LogWaypoint> waypoints)
        {
            // An empty plan adds nothing, not even the connecting line.
            if (waypoints.Count == 0) return;

            // One polyline connecting them in plan order reads as "the plan" at a glance.
            if (waypoints.Count > 1)
            {
                // A line needs at least two waypoints; the points are joined in the order the list
                // gives them.
                var coords = waypoints.Select(w =>
                {
                    var mm = SphericalMercator.FromLonLat(w.Lon, w.Lat);
                    return new Coordinate(mm.x, mm.y);
                }).ToArray();

                var line = new GeometryFeature(new LineString(coords));
                line.Styles.Add(new VectorStyle
                {
                    Line = new Pen(Color.FromArgb(200, 51, 196, 129), 1.5)  // accent (plan)
                });
                _waypointLayer.Add(line);
            }

            // Each waypoint gets its own dot, labelled with its Seq number.
            foreach (var w in waypoints)
            {
                var m = SphericalMercator.FromLonLat(w.Lon, w.Lat);
                var f = new PointFeature(new MPoint(m.x, m.y));
                f.Styles.Add(new SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    SymbolScale = 0.5,
                    Fill = new Brush(MapColor.Parse("#33C481")),
                    Outline = new Pen(Color.White, 1.5),
                });
                f.Styles.Add(new LabelStyle
                {
                    Text = w.Seq.ToString(),
                    ForeColor = Color.White,
                    BackColor = new Brush(Color.FromArgb(180, 20, 60, 40)),
                    Font = new Font { Size = 9, Bold = true },
                    HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center,
                    VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Top,
                    Offset = new Offset(0, -10),
                });
                _waypointLayer.Add(f);
            }
        }

        /// <summary>
        /// Fit the map to the flight path and waypoints, choosing the resolution from the
        /// wider axis. The control's actual <b>Bounds</b> are used, with 800×600 as a
        /// fallback only while the control has no real size, so neither side of the
        /// track ends up off-screen on a short, wide viewport.
        /// </summary>
        private void FitTo(IReadOnlyList<GeoPoint> path, IReadOnlyList<LogWaypoint> waypoints)
        {
            // The bounding box is built in mercator metres from both the track and the waypoints,
            // so the plan stays in view too.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            void Include(double lon, double lat)
            {
                var m = SphericalMercator.FromLonLat(lon, lat);
                minX = Math.Min(minX, m.x); maxX = Math.Max(maxX, m.x);
                minY = Math.Min(minY, m.y); maxY = Math.Max(maxY, m.y);
            }
            foreach (var p in path) Include(p.Lon, p.Lat);
            foreach (var w in waypoints) Include(w.Lon, w.Lat);

            // True only when both lists were empty, so there is nothing to centre on.
            if (minX > maxX) return;

            double cx = (minX + maxX) / 2;
            double cy = (minY + maxY) / 2;
            // A 1 m floor keeps a single point or a straight line from producing a zero
            // resolution.
            double dx = Math.Max(maxX - minX, 1);
            double dy = Math.Max(maxY - minY, 1);

            double vw = Bounds.Width > 50 ? Bounds.Width : 800;
            double vh = Bounds.Height > 50 ? Bounds.Height : 600;

            // For example, dx 4000 m and dy 1000 m in an 800×400 view give 5 and 2.5 m/px; the
            // wider need, 5, times 1.25 gives 6.25 m/px.
            double resolution = Math.Max(dx / vw, dy / vh) * 1.25;   // 25% margin

            // The clamp keeps the zoom between 0.1 and 20000 map units per pixel, however tiny or
            // large the box is.
            resolution = Math.Clamp(resolution, 0.1, 20000);

            Map.Map.Navigator.CenterOnAndZoomTo(new MPoint(cx, cy), resolution, -1, null);
        }
    }
}
