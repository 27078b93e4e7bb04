/*
 * Loads parameter definitions for one vehicle type at a time from a per-type XML cache file,
 * downloading that file when it is absent, and parses it into a name-to-metadata map.
 * InitializeAsync reads the bundled Korean translations and then loads the currently requested
 * vehicle. SetVehicleTypeAsync switches to another type. A finished load is applied only if its
 * vehicle is still the latest request; applying it bumps Generation and raises MetadataChanged.
 * GetMetadata answers lookups from the map, overlays translations when Language is Korean, and
 * builds entries for R_DRONE_CLASS and for ARMING_CHECK itself.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;
using Avalonia.Platform;
using GcsX.Models;

namespace GcsX.Services;

public class ParameterMetadataService
{
    /// <summary>
    /// LoadVehicleAsync replaces this map as a whole rather than editing it in place, so a reader
    /// holds either the old map or the new one.
    /// </summary>
    private Dictionary<string, ParameterMetadata> _metadata = new();
    /// <summary>
    /// Keyed by parameter name; it stays empty when the asset is missing or cannot be read.
    /// </summary>
    private Dictionary<string, ParameterTranslation> _translations = new();

    /// <summary>
    /// Read on every GetMetadata call, so a change applies to the next lookup without reloading;
    /// only Korean triggers translation.
    /// </summary>
    public MetadataLanguage Language { get; set; }

    // 차량 타입(MAVLink MAV_TYPE)이 바뀌어 새 매개변수 정의를 적용했음을 알린다.
    public event Action? MetadataChanged;

    // _requestedVehicle은 가장 최근 요청을, _loadedVehicle는 실제로 _metadata에
    // 쓰인 정의를 뜻한다.
    private volatile MetadataVehicle _requestedVehicle;
    /// <summary>
    /// Both start at the enum's default value, so InitializeAsync loads that vehicle's definitions.
    /// </summary>
    private volatile MetadataVehicle _loadedVehicle;

    // 메타데이터 맵이 새로 적용될 때마다 증가시키는 카운터.
    private int _generation;
    /// <summary>
    /// Stays zero until the first successful load; SetVehicleTypeAsync relies on this to retry the
    /// same type when nothing has loaded yet.
    /// </summary>
    public int Generation => Volatile.Read(ref _generation);

    public ParameterMetadataService()
    {
        // The cache directory must exist before DownloadMetadataAsync writes its temporary file
        // there.
        Directory.CreateDirectory(Path.GetDirectoryName(CacheStore.ParameterMetadataFile)!);
    }

    private static string CachePathFor(MetadataVehicle v)
    {
        string dir = Path.GetDirectoryName(CacheStore.ParameterMetadataFile)!;
        // Each vehicle type gets its own file beside the main metadata cache path.
        return Path.Combine(dir, MetadataVehicles.CacheFileName(v));
    }

    public async Task InitializeAsync()
    {
        try
        {
            // LoadTranslations handles its own errors, so a bad asset does not stop the vehicle
            // load that follows.
            LoadTranslations();
            await LoadVehicleAsync(_requestedVehicle);
        }
        catch
        {
            // offline
        }
    }

    /// <summary>
    /// MAVLink Heartbeat의 MAV_TYPE을 받아 그에 맞는 매개변수 정의 파일을 내려받아
    /// 적용한다. 요청한 차량 타입이 매핑되지 않거나 파일을 받지 못하면 아무 일도
    /// 하지 않는다 — 그전에 불러둔 메타데이터가(있다면) 그대로 유지된다.
    /// </summary>
    public async Task SetVehicleTypeAsync(byte mavType)
    {
        MetadataVehicle? vehicle = MetadataVehicles.FromMavType(mavType);
        // A repeat request for the same type is skipped only once something has loaded. After an
        // offline start, where Generation is still 0, the same type is tried again.
        if (vehicle is null || (vehicle == _requestedVehicle && Generation > 0))
        {
            return;
        }
        // Set before loading so that an earlier load still in flight sees the mismatch and
        // discards its result.
        _requestedVehicle = vehicle.Value;
        try
        {
            await LoadVehicleAsync(vehicle.Value);
        }
        catch
        {
            // 파일 다운로드/파싱 실패 시 기존 메타데이터 유지
        }
        finally
        {
            // 방금 시작한 로드가 여전히 가장 최근 요청인데 이 타입의 정의를 적용하지
            // 못했다면, 요청 값을 실제로 _metadata에 쓰인 차량 타입으로 되돌린다.
            if (_requestedVehicle == vehicle && _loadedVehicle != vehicle)
            {
                // Example: A is loaded and a request for B fails. The request goes back to A, so a
                // later request for B is not mistaken for a duplicate and is tried again.
                _requestedVehicle = _loadedVehicle;
            }
        }
    }

    private async Task LoadVehicleAsync(MetadataVehicle vehicle)
    {
        string path = CachePathFor(vehicle);
        // An existing cache file is used as it is and is not downloaded again here.
        if (!File.Exists(path))
        {
            await DownloadMetadataAsync(vehicle, path);
        }

        if (!File.Exists(path))
        {
            return;
        }

        Dictionary<string, ParameterMetadata>? metadata = ParseMetadata(path);
        // 로드 도중 다른 차량 타입이 요청되었다면 이 결과는 적용하지 않는다.
        if (metadata is null || _requestedVehicle != vehicle)
        {
            return;
        }
        // The map and the loaded vehicle are set before the counter and the event, so handlers
        // that read Generation or call GetMetadata already see the new definitions.
        _metadata = metadata;
        _loadedVehicle = vehicle;
        Interlocked.Increment(ref _generation);
        MetadataChanged?.Invoke();
    }

    private static async Task DownloadMetadataAsync(MetadataVehicle vehicle, string path)
    {
        using var http = new HttpClient();
        // An HTTP failure throws here, before anything is written, so an existing cache file is
        // left as it was.
        byte[] data = await http.GetByteArrayAsync(MetadataVehicles.Url(vehicle));

        // 읽기 도중 캐시 파일이 비어 있거나 잘린 상태로 보이지 않도록 임시 파일에
        // 완전히 쓴 뒤 원자적으로 교체한다.
        string tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, data);
        // With overwrite set to true, the rename replaces any existing file, and readers never see
        // a partly written cache.
        File.Move(tmp, path, overwrite: true);
    }

    private void LoadTranslations()
    {
        try
        {
            var uri = new Uri("avares://GcsX/Assets/descriptions_ko.json");
            if (!AssetLoader.Exists(uri))
            {
                return;
            }

            using Stream stream = AssetLoader.Open(uri);

            Dictionary<string, ParameterTranslation>? dict =
                JsonSerializer.Deserialize<Dictionary<string, ParameterTranslation>>(
                    stream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (dict != null) _translations = dict;
        }
        catch
        {
            // Fallback to empty if parse/load fails — ApplyLanguage falls back to
            // English metadata.
        }
    }

    private ParameterMetadata ApplyLanguage(ParameterMetadata meta)
    {
        if (Language != MetadataLanguage.Korean)
            return meta;

        // With no translation entry, the stored object is returned itself.
        if (!_translations.TryGetValue(meta.Name, out ParameterTranslation? tr))
            return meta;

        // The translated copy leaves the stored entry untouched, so switching Language back gives
        // the English text again.
        var localized = new ParameterMetadata
        {
            Name = meta.Name,
            DisplayName = !string.IsNullOrWhiteSpace(tr.DisplayName) ? tr.DisplayName : meta.DisplayName,
            Description = !string.IsNullOrWhiteSpace(tr.Description) ? tr.Description : meta.Description,
            Units = meta.Units,
            RangeMin = meta.RangeMin,
            RangeMax = meta.RangeMax,
            IsReadOnly = meta.IsReadOnly,
            Default = meta.Default,
        };

        foreach (var kvp in meta.Options)
            localized.Options[kvp.Key] = kvp.Value;

        foreach (var kvp in meta.Bitmask)
            localized.Bitmask[kvp.Key] = kvp.Value;

        if (tr.Options != null)
        {
            foreach (var kvp in tr.Options)
            {
                // Translation option keys are strings, parsed invariantly so that "1.5" matches
                // the float key 1.5. Only options that already exist are relabelled, so
                // translations cannot add values, and blank translations keep the English label.
                if (float.TryParse(kvp.Key, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float val))
                {
                    if (localized.Options.ContainsKey(val) && !string.IsNullOrWhiteSpace(kvp.Value))
                        localized.Options[val] = kvp.Value;
                }
            }
        }

        if (tr.Bitmask != null)
        {
            foreach (var kvp in tr.Bitmask)
            {
                if (int.TryParse(kvp.Key, out int bit))
                {
                    if (localized.Bitmask.ContainsKey(bit) && !string.IsNullOrWhiteSpace(kvp.Value))
                        localized.Bitmask[bit] = kvp.Value;
                }
            }
        }

        return localized;
    }

    /// <returns>매개변수 이름 -> 정의 맵. 문서에 루트 요소가 없으면 null.</returns>
    private Dictionary<string, ParameterMetadata>? ParseMetadata(string filePath)
    {
        var results = new Dictionary<string, ParameterMetadata>();
        XDocument doc = XDocument.Load(filePath);
        if (doc.Root == null)
        {
            return null;
        }

        // Descendants matches param elements at any depth, not only direct children of the root.
        foreach (XElement paramNode in doc.Descendants("param"))
        {
            var rawName = paramNode.Attribute("name")?.Value;
            if (string.IsNullOrEmpty(rawName))
            {
                continue;
            }

            // strip prefix up to the last ':' if present.
            var name = rawName;
            // For example, "Group:NAME" becomes "NAME", and "A:B:NAME" also becomes "NAME".
            int colonIdx = rawName.LastIndexOf(':');
            if (colonIdx >= 0)
            {
                name = rawName[(colonIdx + 1)..];
            }

            var meta = new ParameterMetadata
            {
                Name = name,
                DisplayName = paramNode.Attribute("displayName")?.Value
                              ?? paramNode.Attribute("humanName")?.Value
                              ?? name,
                Description = paramNode.Attribute("documentation")?.Value
                              ?? paramNode.Attribute("description")?.Value
                              ?? paramNode.Element("description")?.Value
                              ?? string.Empty,
            };

            // Any non-empty value other than "true" (any case) or "1" sets IsReadOnly to false.
            var readOnlyAttr = paramNode.Attribute("readOnly")?.Value;
            if (!string.IsNullOrEmpty(readOnlyAttr))
            {
                meta.IsReadOnly = readOnlyAttr.Equals("true", StringComparison.OrdinalIgnoreCase) || readOnlyAttr == "1";
            }

            var defAttr = paramNode.Attribute("default")?.Value;

            // field elements
            string? defField = string.Empty;
            foreach (XElement field in paramNode.Elements("field"))
            {
                var fieldName = field.Attribute("name")?.Value;
                if (fieldName == "Range")
                {
                    // Only the first and last tokens are used: "0 .. 10" gives 0 and 10. Fewer
                    // than two tokens, or ends that do not parse, leave the range unset.
                    var parts = field.Value.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2
                        && float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float rMin)
                        && float.TryParse(parts[^1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float rMax))
                    {
                        meta.RangeMin = rMin;
                        meta.RangeMax = rMax;
                    }
                }
                else if (fieldName == "Units")
                {
                    meta.Units = field.Value.Trim();
                }
                else if (fieldName == "ReadOnly")
                {
                    // Fields are processed after the attribute, so a ReadOnly field overrides the
                    // readOnly attribute.
                    meta.IsReadOnly = field.Value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || field.Value.Trim() == "1";
                }
                else if (fieldName == "Default")
                {
                    defField = field.Value.Trim();
                }
            }

            // default attribute precedence: attribute first, then field
            meta.Default = !string.IsNullOrEmpty(defAttr) ? defAttr : defField ?? "";

            // <values> <value code="N">Label</value> ...
            XElement? valuesNode = paramNode.Element("values");
            if (valuesNode != null)
            {
                foreach (XElement val in valuesNode.Elements("value"))
                {
                    // Entries whose code does not parse as a float are skipped, and a repeated
                    // code keeps the last label.
                    var code = val.Attribute("code")?.Value ?? val.Attribute("value")?.Value;
                    if (code != null
                        && float.TryParse(code, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float floatVal))
                    {
                        meta.Options[floatVal] = val.Value.Trim();
                    }
                }
            }

            XElement? bitmaskNode = paramNode.Element("bitmask");
            if (bitmaskNode != null)
            {
                foreach (XElement bit in bitmaskNode.Elements("bit"))
                {
                    var code = bit.Attribute("code")?.Value;
                    // Bit codes are parsed with int.TryParse, and a repeated code keeps the last
                    // label.
                    if (code != null && int.TryParse(code, out int intVal))
                    {
                        meta.Bitmask[intVal] = bit.Value.Trim();
                    }
                }
            }

            // If two names are equal after the prefix is stripped, the later param replaces the
            // earlier one.
            results[name] = meta;
        }

        return results;
    }

    public ParameterMetadata? GetMetadata(string paramName)
    {
        // Checked before the loaded map and matched in any case, so this built-in entry wins over
        // any definition in the file.
        if (paramName.Equals("R_DRONE_CLASS", StringComparison.OrdinalIgnoreCase))
        {
            var meta = new ParameterMetadata
            {
                Name = "R_DRONE_CLASS",
                DisplayName = "Drone Class Selection",
                Description = "Selects the class of the drone: 0=Unknown, 1=ED1, 2=AG1.",
                Default = "0"
            };
            meta.Options[0] = "0: Unknown";
            meta.Options[1] = "1: ED1";
            meta.Options[2] = "2: AG1";
            return ApplyLanguage(meta);
        }

        // Uses the dictionary's default comparer, so this lookup is case-sensitive, unlike the two
        // special names.
        if (_metadata.TryGetValue(paramName, out ParameterMetadata? metaData))
        {
            return ApplyLanguage(metaData);
        }

        // Reached only when the file has no ARMING_CHECK entry; it copies the ARMING_SKIPCHK
        // options and bits and then overwrites bit key 0 with "All".
        if (paramName.Equals("ARMING_CHECK", StringComparison.OrdinalIgnoreCase)
            && _metadata.TryGetValue("ARMING_SKIPCHK", out ParameterMetadata? skipChk))
        {
            var meta = new ParameterMetadata
            {
                Name = "ARMING_CHECK",
                DisplayName = "Arming Checks (bitmask)",
                Description = "Checks to perform prior to arming motors. This is a bitmask of checks that will be performed. Set to 1 to enable all checks, 0 to disable all checks, or select individual checks.",
                Units = skipChk.Units,
                RangeMin = skipChk.RangeMin,
                RangeMax = skipChk.RangeMax,
                IsReadOnly = skipChk.IsReadOnly,
                Default = "1",
            };

            foreach (var kvp in skipChk.Options)
            {
                meta.Options[kvp.Key] = kvp.Value;
            }

            foreach (var kvp in skipChk.Bitmask)
            {
                meta.Bitmask[kvp.Key] = kvp.Value;
            }

            meta.Bitmask[0] = "All";

            return ApplyLanguage(meta);
        }

        // Null for names that are neither in the file nor handled specially; callers must handle
        // it.
        return null;
    }
}
