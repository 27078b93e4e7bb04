/*
 * Fetches aircraft inside a latitude/longitude box from the OpenSky states/all endpoint and turns
 * each state row into an AdsbVehicle. One shared HttpClient serves every query, and the base
 * address comes from an environment variable or the public default. On any failure or
 * cancellation, QueryAsync returns whatever rows it gathered up to that point.
 */
using System.Net.Http;
using System.Text.Json;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// Thin client for OpenSky's ADS-B states/all endpoint (anonymous).
/// Returns vehicles within the given bounding box, or empty on any HTTP / parse error.
/// </summary>
public sealed class OpenSkyAdsbClient
{
    /// <summary>
    /// Shared by every instance and call; the 10-second timeout surfaces as an exception that the
    /// catch in QueryAsync turns into a partial or empty result.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    // Environment setting that points the queries elsewhere, e.g. at a server on this machine.
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("GCSX_OPENSKY_BASE_URL") is { Length: > 0 } value ? value : "https://opensky-network.org/api";

    public async Task<List<AdsbVehicle>> QueryAsync(double latMin, double lonMin, double latMax, double lonMax, CancellationToken ct)
    {
        var result = new List<AdsbVehicle>();
        try
        {
            // Invariant culture keeps the decimal point a dot, so 47.5 is sent as "47.5" rather
            // than "47,5" under a comma-decimal locale.
            string url = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0}/states/all?lamin={1}&lomin={2}&lamax={3}&lomax={4}",
                BaseUrl, latMin, lonMin, latMax, lonMax);

            using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return result;

            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

            if (!doc.RootElement.TryGetProperty("states", out var states) ||
                states.ValueKind != JsonValueKind.Array)
                return result;

            var now = DateTime.UtcNow;
            foreach (var state in states.EnumerateArray())
            {
                // Skips rows that are not arrays or have fewer than 11 fields; field 5 holds
                // longitude and field 6 holds latitude.
                if (state.ValueKind != JsonValueKind.Array || state.GetArrayLength() < 11) continue;

                var lon = GetDouble(state[5]);
                var lat = GetDouble(state[6]);
                if (lon == null || lat == null) continue;

                // Field 0: ICAO hex; field 1: callsign
                uint icao = 0;
                // If the hex parse fails, TryParse writes 0, so icao stays 0.
                if (state[0].ValueKind == JsonValueKind.String)
                    uint.TryParse(state[0].GetString(), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out icao);

                string callsign = state[1].ValueKind == JsonValueKind.String
                    ? (state[1].GetString() ?? "").Trim()
                    : "";

                // Prefers field 13 over field 7 for altitude and falls back to 0 when neither is
                // numeric; speed and heading also default to 0.
                double altM = GetDouble(state[13]) ?? GetDouble(state[7]) ?? 0;
                double speed = GetDouble(state[9]) ?? 0;
                double heading = GetDouble(state[10]) ?? 0;

                result.Add(new AdsbVehicle
                {
                    Icao = icao,
                    Callsign = callsign,
                    Lat = lat.Value,
                    Lon = lon.Value,
                    AltitudeM = altM,
                    HeadingDeg = heading,
                    GroundSpeedMps = speed,
                    HasPosition = true,
                    LastSeenUtc = now,
                });
            }
        }
        catch (OperationCanceledException) { /* caller cancelled */ }
        catch (Exception) { /* network errors: caller retries on next cycle */ }

        return result;
    }

    /// <summary>
    /// Returns null for JSON null, strings or any other non-number, so callers can chain fallbacks
    /// with ??.
    /// </summary>
    private static double? GetDouble(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Number || !e.TryGetDouble(out double v))
            return null;
        return v;
    }
}
