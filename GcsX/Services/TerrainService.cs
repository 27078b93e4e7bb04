using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GcsX.Services
{
    /// <summary>
    /// Ground elevation lookup for the GCS, backed by the opentopodata
    /// <c>mapzen</c> dataset.
    ///
    /// <para>Lookups are batched (up to 100 locations per call), results
    /// are cached on a 0.0001° grid so repeated positions cost nothing,
    /// and a failed lookup leaves NaN for the affected points.</para>
    /// </summary>
    public class TerrainService
    {
        /// <summary>
        /// One shared client for all instances, with a 15-second timeout on every lookup request.
        /// </summary>
        private static readonly HttpClient Http;

        static TerrainService()
        {
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("GcsX/1.0 (contact@groundstation.example)");
        }

        private const string Dataset = "mapzen";

        // Environment setting that points the lookups elsewhere, e.g. at a server on this machine.
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("GCSX_OPENTOPODATA_BASE_URL") is { Length: > 0 } value ? value : "https://api.opentopodata.org/v1";

        // Maximum locations per request.
        private const int MaxPointsPerCall = 100;

        // Cache cells of 0.0001° (roughly 11 m).
        private readonly Dictionary<long, double> _cache = new Dictionary<long, double>();
        private readonly object _lock = new object();

        /// <summary>
        /// Rounds to 0.0001° cells; for example, lat 47.12345 gives la = 471235. Only the low 24
        /// bits of the longitude cell are kept and XORed with the shifted latitude, so the key is a
        /// hash of the two cells rather than a separate slot for each coordinate.
        /// </summary>
        private static long CacheKey(double lat, double lon)
        {
            long la = (long)Math.Round(lat * 10000.0);
            long lo = (long)Math.Round(lon * 10000.0);
            return (la << 24) ^ (lo & 0xFFFFFF);
        }

        /// <summary>
        /// Ground elevations (meters) at the given WGS84 points, same
        /// order as input. NaN where the data is unavailable or the lookup
        /// failed. Cached results are returned without a network round
        /// trip.
        /// </summary>
        public async Task<double[]> GetElevationsAsync(
            IReadOnlyList<(double Lat, double Lon)> points,
            CancellationToken ct = default)
        {
            var result = new double[points.Count];
            // Indices into points, not coordinates, so fetched heights land back in input order.
            var missing = new List<int>();

            lock (_lock)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    if (_cache.TryGetValue(CacheKey(points[i].Lat, points[i].Lon), out double h))
                        result[i] = h;
                    else
                    {
                        result[i] = double.NaN;
                        missing.Add(i);
                    }
                }
            }
            if (missing.Count == 0)
                return result;

            // Requests are issued one batch at a time. With 250 missing points there are three
            // calls, of 100, 100 and 50 locations.
            for (int start = 0; start < missing.Count; start += MaxPointsPerCall)
            {
                ct.ThrowIfCancellationRequested();
                var batch = missing.Skip(start).Take(MaxPointsPerCall).ToList();
                var sb = new StringBuilder();
                for (int j = 0; j < batch.Count; j++)
                {
                    if (j > 0) sb.Append('|');
                    var p = points[batch[j]];
                    // Invariant culture keeps '.' as the decimal separator whatever the machine
                    // locale, because ',' already separates latitude from longitude in the query.
                    sb.Append(p.Lat.ToString("F6", CultureInfo.InvariantCulture));
                    sb.Append(',');
                    sb.Append(p.Lon.ToString("F6", CultureInfo.InvariantCulture));
                }
                string url = $"{BaseUrl}/{Dataset}?locations={sb}";
                try
                {
                    using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
                    // A failed batch is skipped and its points stay NaN; later batches are still
                    // tried.
                    if (!resp.IsSuccessStatusCode)
                        continue;
                    string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(body);
                    if (!doc.RootElement.TryGetProperty("results", out var arr))
                        continue;

                    int idx = 0;
                    // Results are matched to the batch by position, so the service is expected to
                    // answer in request order. Extra results are ignored.
                    foreach (var r in arr.EnumerateArray())
                    {
                        if (idx >= batch.Count)
                            break;
                        int orig = batch[idx];
                        // Only numeric elevations are cached. A null elevation (no data) stays NaN
                        // and is not cached, so it is asked for again on the next call.
                        if (r.TryGetProperty("elevation", out var e) &&
                            e.ValueKind == JsonValueKind.Number)
                        {
                            double h = e.GetDouble();
                            result[orig] = h;
                            lock (_lock)
                                _cache[CacheKey(points[orig].Lat, points[orig].Lon)] = h;
                        }
                        idx++;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Caller cancellation propagates, while every other failure (timeouts included) is swallowed.
                    throw;
                }
                catch
                {
                    // Network/parse failure: leave NaN.
                }
            }

            return result;
        }
    }
}
