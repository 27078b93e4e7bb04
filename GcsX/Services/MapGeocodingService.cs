/*
 * Turns a free-text location query into a GeocodingResult. It first tries decimal or
 * degree-minute-second coordinates, then Plus Codes, then three-word addresses, and falls back to
 * a Nominatim text search. Every path that finds a point ends in ReverseGeocodeAsync, which fills
 * in the Plus Code, a Nominatim display address and, when a key is given, the three-word address.
 * All requests share one static HttpClient, and both base URLs are read once from environment
 * variables. TryParseCoordinates, FormatDms, IsPlusCode and IsWhat3Words are static and need no
 * instance.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Globalization;
using GcsX.Utils;

namespace GcsX.Services;

public class MapGeocodingService
{
    /// <summary>
    /// Shared by every instance and call; it is built once in the static constructor so every
    /// request carries the same User-Agent header.
    /// </summary>
    private static readonly HttpClient HttpClient;

    // Environment settings that point the searches elsewhere, e.g. at a server on this machine.
    static readonly string NominatimUrl = Environment.GetEnvironmentVariable("GCSX_NOMINATIM_BASE_URL") is { Length: > 0 } value ? value : "https://nominatim.openstreetmap.org";
    /// <summary>
    /// An unset or empty variable falls back to the default, and the value is used as-is, so
    /// request paths are appended directly after it.
    /// </summary>
    static readonly string What3WordsUrl = Environment.GetEnvironmentVariable("GCSX_WHAT3WORDS_BASE_URL") is { Length: > 0 } value ? value : "https://api.what3words.com/v3";

    static MapGeocodingService()
    {
        HttpClient = new HttpClient();
        HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("GcsX/1.0 (contact@app.example)");
    }

    public async Task<GeocodingResult?> SearchAsync(string query, string what3wordsApiKey = "")
    {
        // Null, empty or whitespace-only queries return null without any network request.
        if (string.IsNullOrWhiteSpace(query)) return null;

        query = query.Trim();

        // 1. Check if it's coordinates (e.g. "37.4067, -122.115" or "37°24'24.12\"N...")
        if (TryParseCoordinates(query, out double lat, out double lon))
        {
            // Coordinates are checked first, so an input like "37.4 -122.1" never reaches the Plus
            // Code, three-word or text-search steps.
            return await ReverseGeocodeAsync(lat, lon, what3wordsApiKey).ConfigureAwait(false);
        }

        // 2. Check if it's a Plus Code
        if (IsPlusCode(query))
        {
            var decoded = PlusCode.Decode(query);
            // A failed decode falls through to the three-word check and then to the Nominatim text
            // search.
            if (decoded != null)
            {
                return await ReverseGeocodeAsync(decoded.Value.Item1, decoded.Value.Item2, what3wordsApiKey).ConfigureAwait(false);
            }
        }

        // 3. Check if it's a What3Words
        if (IsWhat3Words(query))
        {
            if (string.IsNullOrWhiteSpace(what3wordsApiKey))
            {
                // Without a key no lookup is tried; the message goes into Address, the raw query
                // into What3Words, and latitude and longitude keep their defaults.
                return new GeocodingResult
                {
                    Address = "What3words API key not configured.",
                    What3Words = query
                };
            }

            var coords = await ConvertW3WToCoordinatesAsync(query, what3wordsApiKey).ConfigureAwait(false);
            // If conversion returns null, the query still goes on to the general text search
            // below.
            if (coords != null)
            {
                return await ReverseGeocodeAsync(coords.Value.Item1, coords.Value.Item2, what3wordsApiKey).ConfigureAwait(false);
            }
        }

        // 4. General Nominatim search
        try
        {
            // The query is escaped so spaces, commas and non-Latin text survive in the URL; jsonv2
            // returns a JSON array of matches.
            var url = $"{NominatimUrl}/search?q={Uri.EscapeDataString(query)}&format=jsonv2";
            HttpResponseMessage response = await HttpClient.GetAsync(url).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                {
                    // Only the best-ranked first match is used; its lat and lon arrive as JSON
                    // strings, so they are parsed with the invariant culture.
                    var first = root[0];
                    if (first.TryGetProperty("lat", out var latProp) && first.TryGetProperty("lon", out var lonProp) &&
                        double.TryParse(latProp.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double resLat) &&
                        double.TryParse(lonProp.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double resLon))
                    {
                        return await ReverseGeocodeAsync(resLat, resLon, what3wordsApiKey).ConfigureAwait(false);
                    }
                }
            }
        }
        catch { }

        // Reached on a non-success status, an empty array, missing or unparsable lat/lon, a failed
        // three-word conversion, or any exception swallowed above.
        return null;
    }

    public async Task<GeocodingResult> ReverseGeocodeAsync(double latitude, double longitude, string what3wordsApiKey = "")
    {
        // The Plus Code is computed locally, so it is set even when both network lookups below
        // fail.
        var result = new GeocodingResult
        {
            Latitude = latitude,
            Longitude = longitude,
            PlusCode = PlusCode.Encode(latitude, longitude)
        };

        // 1. Nominatim Reverse
        try
        {
            // InvariantCulture keeps "." as the decimal separator in the query string under
            // cultures that write decimals with a comma.
            var url = string.Format(CultureInfo.InvariantCulture, "{0}/reverse?format=jsonv2&lat={1}&lon={2}", NominatimUrl, latitude, longitude);
            HttpResponseMessage response = await HttpClient.GetAsync(url).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("display_name", out var displayName))
                {
                    // On a non-success status or a missing display_name, Address keeps its
                    // default; only an exception sets the failure message.
                    result.Address = displayName.GetString() ?? string.Empty;
                }
            }
        }
        catch
        {
            result.Address = "Address resolution failed.";
        }

        // 2. What3words Conversion
        if (!string.IsNullOrWhiteSpace(what3wordsApiKey))
        {
            try
            {
                var url = string.Format(CultureInfo.InvariantCulture, "{0}/convert-to-3wa?coordinates={1},{2}&key={3}", What3WordsUrl, latitude, longitude, what3wordsApiKey);
                HttpResponseMessage response = await HttpClient.GetAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("words", out var words))
                    {
                        // The "///" prefix fits IsWhat3Words, which allows up to three leading
                        // slashes, so this value can be passed back in as a query.
                        result.What3Words = "///" + words.GetString();
                    }
                }
            }
            catch
            {
                result.What3Words = "W3W conversion failed.";
            }
        }
        else
        {
            // Placeholder stored when no key is supplied, so What3Words is never left at its
            // default here.
            result.What3Words = "///w3w.api.missing";
        }

        return result;
    }

    public static bool TryParseCoordinates(string input, out double lat, out double lon)
    {
        // Both outputs are zeroed first so they are defined whenever false is returned.
        lat = 0;
        lon = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        // Case A: Decimal (e.g. "37.4067, -122.115" or "37.4067 -122.115")
        var parts = input.Split(new[] { ',', ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
        // Exactly two tokens are needed; "37.4067, -122.115" gives "37.4067" and "-122.115"
        // because the empty entry between comma and space is removed.
        if (parts.Length == 2)
        {
            if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double dLat) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double dLon))
            {
                // Out-of-range pairs such as "100, 50" do not return false here; they fall through
                // to the DMS attempt.
                if (dLat >= -90 && dLat <= 90 && dLon >= -180 && dLon <= 180)
                {
                    lat = dLat;
                    lon = dLon;
                    return true;
                }
            }
        }

        // Case B: DMS (e.g. "37°24'24.12\"N 122°06'54.12\"W")
        var dmsRegex = new Regex(@"(?<deg>\d+)\s*[°d]?\s*(?<min>\d+)\s*['m]?\s*(?<sec>\d+(?:\.\d+)?)\s*[""s]?\s*(?<dir>[NnSsEeWw])");
        // The unit marks are optional, so "37 24 24.12 N" matches as well; each match needs
        // degrees, minutes, seconds and a hemisphere letter.
        var matches = dmsRegex.Matches(input);
        if (matches.Count == 2)
        {
            if (TryParseSingleDms(matches[0], out double v1) && TryParseSingleDms(matches[1], out double v2))
            {
                var dir1 = matches[0].Groups["dir"].Value.ToUpper();
                var dir2 = matches[1].Groups["dir"].Value.ToUpper();

                if (Math.Abs(v1) > 180 || Math.Abs(v2) > 180) return false;
                // The 90-degree limit is applied to whichever value carries N or S in the first
                // match.
                if ((dir1 == "N" || dir1 == "S") ? Math.Abs(v1) > 90 : Math.Abs(v2) > 90) return false;

                // If both letters lie on the same axis, for example N and S, neither branch
                // applies and the method returns false.
                if ((dir1 == "N" || dir1 == "S") && (dir2 == "E" || dir2 == "W"))
                {
                    lat = v1;
                    lon = v2;
                    return true;
                }
                if ((dir1 == "E" || dir1 == "W") && (dir2 == "N" || dir2 == "S"))
                {
                    lat = v2;
                    lon = v1;
                    return true;
                }
            }
        }

        return false;
    }

    private static bool TryParseSingleDms(Match match, out double value)
    {
        value = 0;
        if (!match.Success) return false;

        // The regex groups contain only digits and at most one dot, so these Parse calls get
        // well-formed numbers.
        var deg = double.Parse(match.Groups["deg"].Value, CultureInfo.InvariantCulture);
        var min = double.Parse(match.Groups["min"].Value, CultureInfo.InvariantCulture);
        var sec = double.Parse(match.Groups["sec"].Value, CultureInfo.InvariantCulture);
        var dir = match.Groups["dir"].Value.ToUpper();

        // For example, 122°06'54.12"W gives 122 + 0.1 + 0.015033 = 122.115033, which is negated to
        // -122.115033.
        value = deg + (min / 60.0) + (sec / 3600.0);
        if (dir == "S" || dir == "W")
        {
            value = -value;
        }
        return true;
    }

    // Generate DMS
    public static string FormatDms(double lat, double lon)
    {
        return $"{ToDmsString(lat, true)} {ToDmsString(lon, false)}";
    }

    private static string ToDmsString(double value, bool isLatitude)
    {
        // Zero counts as north or east.
        string dir = isLatitude ? (value >= 0 ? "N" : "S") : (value >= 0 ? "E" : "W");
        double absVal = Math.Abs(value);
        // Truncation splits the absolute value: -122.115 gives W, 122 degrees, mRem 6.9, 6 minutes
        // and sRem 54.0, which formats as 122°06'54.00"W.
        int deg = (int)absVal;
        double mRem = (absVal - deg) * 60.0;
        int min = (int)mRem;
        double sRem = (mRem - min) * 60.0;
        return $"{deg}°{min:D2}'{sRem:00.00}\"{dir}";
    }

    public static bool IsPlusCode(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return false;
        var clean = input.Trim().ToUpper();
        // Only the presence of a "+" and the allowed characters are checked, not where the "+"
        // sits or how long the code is.
        if (!clean.Contains("+")) return false;
        
        // Input is upper-cased first, so lowercase codes pass, and spaces are also accepted.
        const string charset = "23456789CFGHJMPQRVWX";
        foreach (var c in clean)
        {
            if (c != '+' && c != ' ' && charset.IndexOf(c) == -1)
            {
                return false;
            }
        }
        return true;
    }

    public static bool IsWhat3Words(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return false;
        // Pattern validates words split by dots, e.g. filled.count.soap
        var pattern = @"^(\/{0,3})([a-z가-힣\u3040-\u309F\u30A0-\u30FF\u4E00-\u9FFF]+)\.([a-z가-힣\u3040-\u309F\u30A0-\u30FF\u4E00-\u9FFF]+)\.([a-z가-힣\u3040-\u309F\u30A0-\u30FF\u4E00-\u9FFF]+)$";
        // Lower-casing first lets "///Filled.Count.Soap" match; the classes cover lowercase Latin,
        // Hangul syllables, hiragana, katakana and CJK ideographs.
        return Regex.Match(input.Trim().ToLower(), pattern).Success;
    }

    private async Task<(double, double)?> ConvertW3WToCoordinatesAsync(string words, string apiKey)
    {
        try
        {
            // Leading slashes are removed before the words are escaped and sent.
            string cleaned = words.TrimStart('/');
            var url = What3WordsUrl + "/convert-to-coordinates?words=" + Uri.EscapeDataString(cleaned) + "&key=" + apiKey;
            HttpResponseMessage response = await HttpClient.GetAsync(url).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("coordinates", out var coords))
                {
                    if (coords.TryGetProperty("lat", out var latProp) && coords.TryGetProperty("lng", out var lngProp))
                    {
                        // GetDouble is used because this response gives numbers, while the
                        // Nominatim search returns strings.
                        return (latProp.GetDouble(), lngProp.GetDouble());
                    }
                }
            }
        }
        catch { }
        // Null on any failure makes SearchAsync continue to the text search.
        return null;
    }
}
