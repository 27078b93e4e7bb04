using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GcsX.Services;

namespace GcsX.ViewModels
{
    /// <summary>
    /// Card displaying geo-fence configuration parameters (FENCE_*).
    ///
    /// The parameter-bound knobs are read straight off
    /// <see cref="MainViewModel.Parameters"/> and bound two-way to their
    /// matching ComboBoxes / NumericUpDowns.  Writes go through
    /// MainViewModel.SetParameterDirect.
    ///
    /// Below those, "Read from vehicle" actually downloads the geometry the parameters
    /// only point at — the inclusion/exclusion polygons and circles in the fence
    /// mission, and the rally points — and reports what the vehicle holds.  The
    /// download is read-only by design: there is no export or edit flow, because the
    /// fence upload primitive writes back only polygons and cannot carry circles, so a
    /// round trip would permanently mutate the vehicle's fence.
    /// </summary>
    public partial class GeoFenceCardViewModel : CardViewModelBase
    {
        /// <summary>
        /// True while a fence or rally download is in flight.  Either one holds
        /// the download busy and a second must not start over it.
        /// </summary>
        [ObservableProperty] private bool _isReadingGeometry;

        /// <summary>
        /// Result line for the current (or last) fence or rally read.  A
        /// single slot, because the two reads never run at the same time — the
        /// commands refuse while one is in flight.  Re-reading the fence does
        /// not clear the rally result, and vice versa: each summary says what
        /// it is for.
        /// </summary>
        [ObservableProperty] private string _geometryReadStatus = "";

        /// <summary>
        /// What the vehicle currently holds as its fence, formatted for display.  Empty until
        /// the first read; cleared on disconnect, since that geometry belongs to a vehicle
        /// that is no longer there.
        /// </summary>
        [ObservableProperty] private string _fenceGeometrySummary = "";

        /// <summary>
        /// What the vehicle currently holds as its rally points, formatted for display.
        /// Independent of <see cref="FenceGeometrySummary"/>: the two reads run separately,
        /// so reading one does not disturb the other.
        /// </summary>
        [ObservableProperty] private string _rallyPointsSummary = "";

        /// <summary>
        /// True when the loaded fence carries shapes this ground station cannot upload
        /// unchanged.  Surfaced as a caution so the pilot knows the read is information only.
        /// </summary>
        [ObservableProperty] private bool _hasUnwritableFenceShapes;

        /// <summary>
        /// Cancellation for the read in flight, if any.
        ///
        /// A disconnect cancels it; a read clears it when it ends, but only if it still
        /// owns it.
        /// </summary>
        private CancellationTokenSource? _geometryReadCts;

        public override string Title => "Geo-Fence";
        public override string Description => "Configure safety boundaries, action limits, and return behaviors.";
        public override string Icon => "🚧";

        /// <summary>
        /// Human-readable labels for FENCE_TYPE's values; the index is the
        /// parameter value.
        /// </summary>
        public List<string> FenceTypeOptions { get; } = new List<string>
        {
            "Disabled",
            "Altitude",
            "Circle",
            "Altitude + Circle",
            "Polygon",
            "Altitude + Polygon",
            "Circle + Polygon",
            "Altitude + Circle + Polygon"
        };

        /// <summary>
        /// Humanised FENCE_ACTION values; the index is the parameter value.
        /// </summary>
        public List<string> FenceActionOptions { get; } = new List<string>
        {
            "Report Only",
            "RTL or Land",
            "Always Land",
            "SmartRTL or RTL or Land",
            "Bravo FailSafe"
        };

        public GeoFenceCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            // Forget the vehicle's geometry the moment it disconnects.  Until it is read
            // again the old summary would be actively misleading — it looks like a live
            // read of a fence the vehicle may no longer hold (or may hold a different
            // revision of).  Cancel any read still in flight.
            MainViewModel.PropertyChanged += (_, e) =>
            {
                // Only the transition to disconnected matters; connecting leaves the last
                // summaries untouched until a fresh read replaces them.
                if (e.PropertyName != nameof(MainViewModel.IsConnected)) return;
                if (MainViewModel.IsConnected) return;

                // Cancel is issued from whatever thread raised the change, so the in-flight
                // download sees it at once; the summaries are cleared later on the UI thread.
                _geometryReadCts?.Cancel();
                // Posted because PropertyChanged may be raised off the UI thread and these
                // properties are bound to the view.
                Dispatcher.UIThread.Post(() =>
                {
                    FenceGeometrySummary = "";
                    RallyPointsSummary = "";
                    HasUnwritableFenceShapes = false;
                    GeometryReadStatus = "";
                }, DispatcherPriority.Background);
            };
        }

        // ────────────────────────────────────────────────────────────────────
        //  READ FENCE GEOMETRY (info only — no export, no edit)
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Downloads the fence mission and reports what the vehicle holds: how many polygons
        /// and circles, whether any is an exclusion zone, and where the geometry sits.
        /// View-only — nothing is written back, so this cannot disturb the vehicle's fence.
        /// </summary>
        [RelayCommand]
        private async Task ReadFenceGeometryAsync()
        {
            // Fence and rally reads share the busy flag, the status line and the cancellation
            // slot, so neither may start while the other is running, and neither starts without a
            // vehicle.
            if (IsReadingGeometry || !MainViewModel.IsConnected) return;

            var cts = new CancellationTokenSource();
            // Published so a disconnect can cancel this read; the finally block releases it only
            // if no newer read has replaced it.
            _geometryReadCts = cts;

            IsReadingGeometry = true;
            FenceGeometrySummary = "";
            HasUnwritableFenceShapes = false;
            GeometryReadStatus = "Reading fence from the vehicle…";

            try
            {
                // Progress captures the UI synchronization context when created here, so the
                // status update runs on the UI thread even if the download reports from another
                // thread.
                var progress = new Progress<(int Read, int Total)>(p =>
                    GeometryReadStatus = $"Reading fence… {p.Read}/{p.Total}");

                FenceGeometryData? fence = await MainViewModel.MavLinkService
                    .DownloadFenceAsync(progress, cts.Token);

                // A null result means the download got no answer, which differs from an empty
                // fence; an empty fence comes back as data with IsEmpty set.
                if (fence == null)
                {
                    GeometryReadStatus =
                        "Fence read failed (no response). Check the link and whether the "
                        + "firmware supports the fence mission type.";
                    return;
                }

                FenceGeometrySummary = DescribeFence(fence);
                // Set only after a successful read; it was cleared at the start so a failed or
                // cancelled read never leaves a stale caution.
                HasUnwritableFenceShapes = fence.HasShapesUploadCannotWriteBack;
                GeometryReadStatus = fence.IsEmpty
                    ? "The vehicle holds no fence."
                    : $"Read {fence.ItemCount} fence item(s) from the vehicle.";
            }
            catch (OperationCanceledException)
            {
                // Reached on disconnect, which cancels the token; the summaries are cleared by the
                // disconnect handler, not here.
                GeometryReadStatus = "Fence read cancelled.";
            }
            catch (Exception ex)
            {
                GeometryReadStatus = "Fence read failed: " + ex.Message;
            }
            finally
            {
                // Cleared before the ownership check so the busy flag drops even when a newer read
                // now owns the token; the commands refuse while this flag is set, so that newer
                // read can only have started after a disconnect cancelled this one.
                IsReadingGeometry = false;

                // Release the token, but only if this read still owns it; it may
                // now belong to a newer read, and a blind null would clobber that.
                if (ReferenceEquals(_geometryReadCts, cts))
                    _geometryReadCts = null;

                // Always disposed here, even when a newer read has taken the field, because this
                // token was created by and belongs only to this invocation.
                cts.Dispose();
            }
        }

        /// <summary>
        /// Downloads the rally mission and reports each stored rally point.
        /// </summary>
        [RelayCommand]
        private async Task ReadRallyPointsAsync()
        {
            // Same guard as the fence read: the two downloads share one busy flag and one
            // cancellation slot.
            if (IsReadingGeometry || !MainViewModel.IsConnected) return;

            var cts = new CancellationTokenSource();
            _geometryReadCts = cts;

            IsReadingGeometry = true;
            // Only the rally summary is cleared; the fence summary and its caution stay as they
            // were.
            RallyPointsSummary = "";
            GeometryReadStatus = "Reading rally points from the vehicle…";

            try
            {
                var progress = new Progress<(int Read, int Total)>(p =>
                    GeometryReadStatus = $"Reading rally points… {p.Read}/{p.Total}");

                List<RallyPointData>? rally = await MainViewModel.MavLinkService
                    .DownloadRallyPointsAsync(progress, cts.Token);

                // Null signals no response, as with the fence read; an empty list means the
                // vehicle holds no rally points.
                if (rally == null)
                {
                    GeometryReadStatus =
                        "Rally read failed (no response). Check the link and whether the "
                        + "firmware supports the rally mission type.";
                    return;
                }

                RallyPointsSummary = DescribeRallyPoints(rally);
                GeometryReadStatus = rally.Count == 0
                    ? "The vehicle holds no rally points."
                    : $"Read {rally.Count} rally point(s) from the vehicle.";
            }
            catch (OperationCanceledException)
            {
                GeometryReadStatus = "Rally read cancelled.";
            }
            catch (Exception ex)
            {
                GeometryReadStatus = "Rally read failed: " + ex.Message;
            }
            finally
            {
                IsReadingGeometry = false;

                if (ReferenceEquals(_geometryReadCts, cts))
                    _geometryReadCts = null;

                cts.Dispose();
            }
        }

        private static string DescribeFence(FenceGeometryData fence)
        {
            // Checked first so an empty fence gives one line rather than an empty string.
            if (fence.IsEmpty) return "No fence stored on the vehicle.";

            var sb = new StringBuilder();
            foreach (FencePolygonData p in fence.Polygons)
            {
                string role = p.IsInclusion ? "Inclusion polygon" : "EXCLUSION polygon (keep out)";
                sb.AppendLine($"{role} — {p.Vertices.Count} vertices, centred {DescribeCentre(p.Vertices)}");
            }
            foreach (FenceCircleData c in fence.Circles)
            {
                string role = c.IsInclusion ? "Inclusion circle" : "EXCLUSION circle (keep out)";
                sb.AppendLine($"{role} — r {c.RadiusMeters:F0} m at {c.Lat:F6}, {c.Lon:F6}");
            }
            if (fence.ReturnPoint.HasValue)
            {
                (double rLat, double rLon) = fence.ReturnPoint.Value;
                sb.AppendLine($"Fence return point — {rLat:F6}, {rLon:F6}");
            }
            if (fence.Unrecognized.Count > 0)
            {
                // Distinct commands only, so ten unknown items of one kind list that command once
                // while the count still says ten.
                string kinds = string.Join(", ", fence.Unrecognized
                    .Select(u => u.Command)
                    .Distinct());
                sb.AppendLine(
                    $"{fence.Unrecognized.Count} item(s) this GCS cannot display (MAV_CMD {kinds}) — "
                    + "present on the vehicle, not drawn.");
            }
            if (fence.HasShapesUploadCannotWriteBack)
            {
                sb.AppendLine("Note: upload can only write a single inclusion polygon, so this fence "
                    + "cannot be re-uploaded unchanged.");
            }
            // TrimEnd drops the newline AppendLine leaves after the last entry.
            return sb.ToString().TrimEnd();
        }

        /// <summary>Mean of the vertices — a useful "where is this" without a map.</summary>
        private static string DescribeCentre(IReadOnlyList<(double Lat, double Lon)> vertices)
        {
            // A plain arithmetic mean of lat and lon, e.g. vertices at lat 10 and 20 give 15. It
            // is not a geodesic centroid and is skewed across the antimeridian. Average throws on
            // an empty list, so a polygon with no vertices would end the read with an error.
            double lat = vertices.Average(v => v.Lat);
            double lon = vertices.Average(v => v.Lon);
            return $"{lat:F6}, {lon:F6}";
        }

        private static string DescribeRallyPoints(IReadOnlyList<RallyPointData> points)
        {
            if (points.Count == 0) return "No rally points stored on the vehicle.";

            var sb = new StringBuilder();
            for (int i = 0; i < points.Count; i++)
            {
                RallyPointData p = points[i];
                // Any frame other than relative altitude shows the raw frame number, so the
                // altitude is read in that frame.
                string frame = p.IsRelativeAlt ? "rel" : $"frame {p.Frame}";
                // Numbered from 1 for display; the number is the position in the downloaded list.
                sb.AppendLine($"#{i + 1} — {p.Lat:F6}, {p.Lon:F6} @ {p.Alt:F0} m ({frame})");
            }
            return sb.ToString().TrimEnd();
        }

        // ────────────────────────────────────────────────────────────────────
        //  Bindable accessors — pull values off Parameters and write
        //  back through SetParameterDirect.
        // ────────────────────────────────────────────────────────────────────

        public void NotifyPropertiesChanged()
        {
            // Posted at Background priority so a burst of parameter updates does not block the UI
            // thread; every derived property is raised, including the Index wrappers that depend
            // on the raw values.
            Dispatcher.UIThread.Post(() =>
            {
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(FenceEnable));
                OnPropertyChanged(nameof(FenceType));
                OnPropertyChanged(nameof(FenceTypeIndex));
                OnPropertyChanged(nameof(FenceAction));
                OnPropertyChanged(nameof(FenceActionIndex));
                OnPropertyChanged(nameof(FenceAltMax));
                OnPropertyChanged(nameof(FenceAltMin));
                OnPropertyChanged(nameof(FenceRadius));
                OnPropertyChanged(nameof(FenceRetAlt));
            }, DispatcherPriority.Background);
        }

        public bool FenceEnable
        {
            get
            {
                // Parameters holds floats, so integer-valued FENCE_* parameters are read as float
                // and converted.
                if (!MainViewModel.Parameters.TryGetValue("FENCE_ENABLE", out float v)) return false;
                // Any non-zero value counts as enabled; a missing parameter reads as disabled.
                return v != 0f;
            }
            set
            {
                // Without a link the write is dropped, and no change notification is raised, so
                // the control falls back to the stored value on the next refresh.
                if (!MainViewModel.IsConnected) return;
                MainViewModel.SetParameterDirect("FENCE_ENABLE", value ? 1 : 0);
                OnPropertyChanged(nameof(FenceEnable));
            }
        }

        public int FenceType
        {
            get
            {
                if (!MainViewModel.Parameters.TryGetValue("FENCE_TYPE", out float v)) return 0;
                // Truncates toward zero. A missing FENCE_TYPE reads as 0, which shows as
                // "Disabled".
                return (int)v;
            }
            set
            {
                if (!MainViewModel.IsConnected) return;
                MainViewModel.SetParameterDirect("FENCE_TYPE", value);
                OnPropertyChanged(nameof(FenceType));
                // Both raised because the index view derives from the raw value.
                OnPropertyChanged(nameof(FenceTypeIndex));
            }
        }

        public int FenceTypeIndex
        {
            get
            {
                int v = FenceType;
                // A value outside the label list maps to -1, so the ComboBox shows no selection
                // instead of a wrong label; for example FENCE_TYPE 9 shows blank.
                return v >= 0 && v < FenceTypeOptions.Count ? v : -1;
            }
            set
            {
                // Ignores -1 and other out-of-range indices, so clearing the ComboBox selection
                // never writes a parameter.
                if (value < 0 || value >= FenceTypeOptions.Count) return;
                FenceType = value;
            }
        }

        public int FenceAction
        {
            get
            {
                if (!MainViewModel.Parameters.TryGetValue("FENCE_ACTION", out float v)) return 0;
                return (int)v;
            }
            set
            {
                if (!MainViewModel.IsConnected) return;
                MainViewModel.SetParameterDirect("FENCE_ACTION", value);
                OnPropertyChanged(nameof(FenceAction));
                OnPropertyChanged(nameof(FenceActionIndex));
            }
        }

        public int FenceActionIndex
        {
            get
            {
                int v = FenceAction;
                // Same rule as FenceTypeIndex: values beyond the five labels show no selection.
                return v >= 0 && v < FenceActionOptions.Count ? v : -1;
            }
            set
            {
                // Out-of-range indices are dropped, so only a listed action can be written.
                if (value < 0 || value >= FenceActionOptions.Count) return;
                FenceAction = value;
            }
        }

        public float FenceAltMax
        {
            // A missing parameter reads as 0; this shows the same as a real zero.
            get => MainViewModel.Parameters.TryGetValue("FENCE_ALT_MAX", out float v) ? v : 0f;
            set
            {
                if (!MainViewModel.IsConnected) return;
                // The value is written through unclamped; range limits come only from the bound
                // control.
                MainViewModel.SetParameterDirect("FENCE_ALT_MAX", value);
                OnPropertyChanged(nameof(FenceAltMax));
            }
        }

        public float FenceAltMin
        {
            get => MainViewModel.Parameters.TryGetValue("FENCE_ALT_MIN", out float v) ? v : 0f;
            set
            {
                if (!MainViewModel.IsConnected) return;
                MainViewModel.SetParameterDirect("FENCE_ALT_MIN", value);
                OnPropertyChanged(nameof(FenceAltMin));
            }
        }

        public float FenceRadius
        {
            get => MainViewModel.Parameters.TryGetValue("FENCE_RADIUS", out float v) ? v : 0f;
            set
            {
                if (!MainViewModel.IsConnected) return;
                MainViewModel.SetParameterDirect("FENCE_RADIUS", value);
                OnPropertyChanged(nameof(FenceRadius));
            }
        }

        public float FenceRetAlt
        {
            get => MainViewModel.Parameters.TryGetValue("FENCE_RET_ALT", out float v) ? v : 0f;
            set
            {
                if (!MainViewModel.IsConnected) return;
                MainViewModel.SetParameterDirect("FENCE_RET_ALT", value);
                OnPropertyChanged(nameof(FenceRetAlt));
            }
        }
    }
}
