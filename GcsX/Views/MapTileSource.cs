/*
 * Builds Mapsui tile layers for each map provider and serves their tiles through a fallback chain.
 * CreateLayer picks a URL template, and CreateTileLayer, CreateBingLayer or
 * CreateVWorldHybridLayer wrap a BruTile HTTP source in OfflineAwareTileSource. That wrapper tries
 * a shared RAM cache, then the layer's disk cache, then the network, and otherwise crops and
 * enlarges a cached ancestor tile or returns a transparent tile. All layers share one HttpClient,
 * one limit of eight concurrent downloads, and one circuit breaker that skips network calls for
 * ten seconds after a failure. The V-World hybrid layer fetches satellite and label tiles
 * separately, blends them with SkiaSharp and stores only blended results on disk, using a key from
 * an in-memory override or else from app config or a key file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using BruTile;
using BruTile.Cache;
using BruTile.Predefined;
using GcsX.Models;
using GcsX.Services;
using Mapsui.Tiling.Layers;

namespace GcsX.Views;

/// <summary>
/// 지도 제공자별 타일 레이어 생성
/// </summary>
public static class MapTileSource
{
    /// <summary>
    /// V-World 인증 키 파일명 (%APPDATA%\GcsX\ 아래에 저장)
    /// </summary>
    public const string VWorldKeyFileName = "vworld.key";

    /// <summary>
    /// MP 설정 창 등에서 입력한 키. 설정되면 <see cref="VWorldApiKey"/>에서 파일/앱 설정보다 우선한다.
    /// </summary>
    private static volatile string? _vworldApiKeyOverride;

    /// <summary>
    /// 투명 256×256 PNG를 SkiaSharp으로 생성한다. SkiaSharp을 사용할 수 없는
    /// 경우에만 아래 바이트 배열로 폴백한다.
    /// </summary>
    private static byte[] CreateTransparentTile()
    {
        // The 256-pixel size matches the tile size CropAndScaleTile assumes, so the placeholder
        // has the same dimensions as real tiles.
        const int size = 256;
        try
        {
            using var bmp = new SKBitmap(size, size);
            bmp.Erase(SKColors.Transparent);
            using var image = SKImage.FromBitmap(bmp);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            // ToArray copies the encoded bytes into a managed array, so the result outlives the
            // Skia objects that the using declarations dispose.
            return data.ToArray();
        }
        catch
        {
            // 1x1 투명 PNG 폴백
            return new byte[]
            {
                0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A,
                0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52,
                0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01,
                0x08, 0x06, 0x00, 0x00, 0x00, 0x1F, 0x15, 0xC4,
                0x89, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x44, 0x41,
                0x54, 0x78, 0xDA, 0x63, 0x60, 0x60, 0x60, 0x00,
                0x00, 0x00, 0x05, 0x00, 0x01, 0x0D, 0x0A, 0x2D,
                0xB4, 0x00, 0x00, 0x00, 0x00, 0x49, 0x45, 0x4E,
                0x44, 0xAE, 0x42, 0x60, 0x82
            };
        }
    }

    /// <summary>
    /// 지도 요청 실패/네트워크 오류 시 반환하는 투명 256×256 PNG.
    /// </summary>
    public static readonly byte[] TransparentTileBytes = CreateTransparentTile();

    /// <summary>
    /// V-World 인증 키.
    /// </summary>
    private static readonly Lazy<string?> _vworldApiKey = new(ResolveVWorldApiKey);

    /// <summary>
    /// 설정창에서 V-World 키를 바꿨을 때 즉시 반영한다 (앱 재시작 불필요).
    /// null 또는 공백이면 오버라이드를 해제해 다시 파일/앱 설정 값을 쓴다.
    /// </summary>
    public static void SetVWorldApiKey(string? key)
    {
        // Example: "  abc  " is stored as "abc", while "" or "   " stores null, so VWorldApiKey
        // falls back to the lazily resolved value.
        var trimmed = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        // The field is volatile so a key set from the settings window is seen by tile-building
        // code on other threads without taking a lock.
        _vworldApiKeyOverride = trimmed;
    }

    /// <summary>
    /// 실제로 타일 URL에 넣을 V-World 키.
    /// </summary>
    public static string? VWorldApiKey => _vworldApiKeyOverride ?? _vworldApiKey.Value;

    /// <summary>
    /// Runs at most once, through the Lazy on the first read of VWorldApiKey while no override is
    /// set; its result is kept for the process lifetime, so later edits to the config or key file
    /// only take effect after a restart or through SetVWorldApiKey.
    /// </summary>
    private static string? ResolveVWorldApiKey()
    {
        try
        {
            // The config value wins over the key file; an empty or whitespace value falls through
            // to the file check below, and any exception is logged and also falls through.
            var cfg = AppConfigStore.ReadOrDefault();
            cfg.UnprotectSecrets();
            var key = cfg.VWorldApiKey.Trim();
            if (key.Length > 0) return key;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[GcsX] V-World API 키 읽기 오류: {ex.Message}");
        }

        try
        {
            // The key file sits in the same settings directory as the app config; its whole text,
            // trimmed, is the key, so a trailing newline is harmless.
            var path = Path.Combine(AppConfigStore.SettingsDirectory, VWorldKeyFileName);
            if (File.Exists(path))
            {
                var key = File.ReadAllText(path).Trim();
                if (key.Length > 0) return key;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[GcsX] V-World API 키 파일 읽기 오류: {ex.Message}");
        }

        // Null here makes CreateLayer log the missing key and switch to OpenStreetMap.
        return null;
    }

    /// <summary>
    /// 키가 없을 때 원인을 로그에 명시 (apikey 401 = 인증 실패와 구분).
    /// </summary>
    private static void ReportVWorldKeyMissing()
    {
        // The path in the message is built from the same directory and file name that
        // ResolveVWorldApiKey reads.
        var msg =
            $"V-World 키가 없어 OpenStreetMap으로 대체했습니다. " +
            $"{AppConfigStore.SettingsDirectory}\\{VWorldKeyFileName} 에 키를 한 줄로 저장하거나 " +
            $"app_config.json의 VWorldApiKey에 넣은 뒤 다시 시작하십시오.";
        Mapsui.Logging.Logger.Log(Mapsui.Logging.LogLevel.Warning, msg);
        System.Diagnostics.Debug.WriteLine($"[GcsX] {msg}");
    }

    /// <summary>
    /// 타일 HTTP 요청용 클라이언트. 타임아웃을 짧게 두어 요청이 오래 묶이지 않게 한다.
    /// </summary>
    private static readonly HttpClient _tileHttpClient = new HttpClient(new TileBaseUrlHandler())
    {
        Timeout = TimeSpan.FromSeconds(3)
    };

    /// <summary>
    /// The GCSX_MAP_TILES_BASE_URL environment setting, when set, takes the place of every provider's
    /// scheme and host (e.g. a server on this machine); each provider's own path and query are kept.
    /// </summary>
    private sealed class TileBaseUrlHandler() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Read once, when the handler type is first used; an unset or empty variable leaves
        /// requests untouched, so changing it takes a restart.
        /// </summary>
        private static readonly string? BaseUrl =
            Environment.GetEnvironmentVariable("GCSX_MAP_TILES_BASE_URL") is { Length: > 0 } value ? value : null;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The base is joined to the path and query by plain concatenation, and PathAndQuery
            // starts with a slash, so a base ending in a slash yields a double slash; the
            // provider's scheme, host and port are dropped.
            if (BaseUrl != null) request.RequestUri = new Uri(BaseUrl + request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Circuit breaker state shared by every OfflineAwareTileSource of every layer and guarded by
    /// _circuitLock: once a download fails, all layers skip the network until ten seconds have
    /// passed since the latest failure.
    /// </summary>
    private static bool _isCircuitBroken = false;
    private static DateTime _lastFailureTime = DateTime.MinValue;
    private static readonly object _circuitLock = new object();
    private static readonly TimeSpan _circuitBreakerInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Caps concurrent tile downloads at eight across all layers; further requests wait
    /// asynchronously in GetTileAsync.
    /// </summary>
    private static readonly SemaphoreSlim _networkSemaphore = new SemaphoreSlim(8, 8);
    /// <summary>
    /// Result of the system network check, refreshed at most every two seconds by
    /// IsNetworkAvailableCached; because the timestamp starts at MinValue, the first call always
    /// queries the system.
    /// </summary>
    private static bool _lastNetworkAvailable = true;
    private static DateTime _lastNetworkCheck = DateTime.MinValue;

    /// <summary>
    /// 타일 URL 생성 (OSM, 구글, Bing 등과 동일한 캐싱 및 백그라운드 읽기 구조)
    /// </summary>
    public static TileLayer CreateLayer(MapProvider provider, MapLayerType type)
    {
        // Each provider maps to a URL template with x, y and z placeholders, a name that also
        // names the disk cache folder and prefixes RAM cache keys, the deepest level fetched from
        // the network, and the file extension for cached tiles.
        switch (provider)
        {
            case MapProvider.Google:
                // Providers that switch on the layer type return null for any type not listed;
                // single-style providers such as OSM and CartoDB ignore the type.
                return type switch
                {
                    MapLayerType.Street => CreateTileLayer("https://mt1.google.com/vt/lyrs=m&x={x}&y={y}&z={z}", "Google Street", 21, "png"),
                    MapLayerType.Satellite => CreateTileLayer("https://mt1.google.com/vt/lyrs=s&x={x}&y={y}&z={z}", "Google Satellite", 21, "jpg"),
                    MapLayerType.Hybrid => CreateTileLayer("https://mt1.google.com/vt/lyrs=y&x={x}&y={y}&z={z}", "Google Hybrid", 21, "jpg"),
                    _ => null
                };

            case MapProvider.Bing:
                return type switch
                {
                    MapLayerType.Street => CreateBingLayer(KnownTileSource.BingRoads, "Bing Street"),
                    MapLayerType.Satellite => CreateBingLayer(KnownTileSource.BingAerial, "Bing Satellite"),
                    MapLayerType.Hybrid => CreateBingLayer(KnownTileSource.BingHybrid, "Bing Hybrid"),
                    _ => null
                };

            case MapProvider.OSM:
                return CreateTileLayer("https://tile.openstreetmap.org/{z}/{x}/{y}.png", "OpenStreetMap", 20, "png");

            case MapProvider.OSM_HOT:
                return CreateTileLayer("https://tile.openstreetmap.fr/hot/{z}/{x}/{y}.png", "OSM Humanitarian", 20, "png");

            case MapProvider.VWorld:
                // The override or the lazily resolved key is read once per call and embedded
                // directly into each URL path.
                var vworldKey = VWorldApiKey;

                if (string.IsNullOrEmpty(vworldKey))
                {
                    ReportVWorldKeyMissing();
                    // Without a key the layer is always OSM street, whatever type was requested,
                    // and the warning is logged each time a V-World layer is requested.
                    return CreateLayer(MapProvider.OSM, MapLayerType.Street);
                }

                // In these interpolated strings, doubled braces emit literal {z}, {y}, {x} for
                // BruTile to fill, and V-World takes them in z/y/x order.
                return type switch
                {
                    MapLayerType.Street => CreateTileLayer($"https://api.vworld.kr/req/wmts/1.0.0/{vworldKey}/Base/{{z}}/{{y}}/{{x}}.png", "VWorld Street", 19, "png"),
                    MapLayerType.Satellite => CreateTileLayer($"https://api.vworld.kr/req/wmts/1.0.0/{vworldKey}/Satellite/{{z}}/{{y}}/{{x}}.jpeg", "VWorld Satellite", 19, "jpg"),
                    MapLayerType.Hybrid => CreateVWorldHybridLayer(vworldKey),
                    _ => null
                };

            case MapProvider.Esri:
                // The Hybrid type for Esri maps to the World Topo Map service.
                return type switch
                {
                    MapLayerType.Street => CreateTileLayer("https://server.arcgisonline.com/ArcGIS/rest/services/World_Street_Map/MapServer/tile/{z}/{y}/{x}", "Esri Street", 19, "png"),
                    MapLayerType.Satellite => CreateTileLayer("https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}", "Esri Satellite", 19, "jpg"),
                    MapLayerType.Hybrid => CreateTileLayer("https://server.arcgisonline.com/ArcGIS/rest/services/World_Topo_Map/MapServer/tile/{z}/{y}/{x}", "Esri Topo", 19, "png"),
                    _ => null
                };

            case MapProvider.CartoDB_Dark:
                return CreateTileLayer("https://a.basemaps.cartocdn.com/dark_all/{z}/{x}/{y}.png", "CartoDB Dark", 21, "png");

            case MapProvider.CartoDB_Light:
                return CreateTileLayer("https://a.basemaps.cartocdn.com/light_all/{z}/{x}/{y}.png", "CartoDB Light", 21, "png");

            case MapProvider.CartoDB_Voyager:
                return CreateTileLayer("https://a.basemaps.cartocdn.com/rastertiles/voyager/{z}/{x}/{y}.png", "CartoDB Voyager", 21, "png");

            case MapProvider.USGS_Topo:
                // USGS tiles are fetched up to level 17; levels 18 to 22 are built by cropping
                // level-17 tiles, and deeper levels get the transparent tile.
                return CreateTileLayer("https://basemap.nationalmap.gov/arcgis/rest/services/USGSTopo/MapServer/tile/{z}/{y}/{x}", "USGS Topo", 17, "png");

            default:
                return null;
        }
    }

    /// <summary>
    /// RAM/파일 캐시와 네트워크 상태를 고려해 타일을 제공하고,
    /// 최대 줌을 넘는 요청은 최대 줌의 부모 타일을 잘라 확대해 리턴합니다.
    /// </summary>
    internal sealed class OfflineAwareTileSource : ILocalTileSource
    {
        /// <summary>
        /// The inner BruTile source only performs downloads; the wrapper decides whether it is
        /// called at all.
        /// </summary>
        private readonly IHttpTileSource _innerTileSource;
        /// <summary>
        /// May be null when the cache folder could not be created, in which case disk lookups and
        /// ancestor scaling are skipped.
        /// </summary>
        private readonly IPersistentCache<byte[]>? _persistentCache;
        /// <summary>
        /// Deepest level fetched from the network; requests up to five levels deeper are
        /// synthesized from level _maxZoom.
        /// </summary>
        private readonly int _maxZoom;
        private const int MaxRamCacheEntries = 1000;
        /// <summary>
        /// Static, so one dictionary serves all layers; keys are prefixed with the inner source's
        /// name to keep layers apart.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> _ramTileCache = new();

        /// <summary>
        /// NetworkInterface.GetIsNetworkAvailable()는 시스템 네트워크 상태 조회이며,
        /// Android 등에서 호출마다 JNI 비용이 있어 pan 중 타일 3-4개가 동시에 체크하면 병목이 된다.
        /// 2초간 캐시하여 GetTileAsync의 3-4번 호출을 1번으로 줄인다.
        /// </summary>
        private static bool IsNetworkAvailableCached()
        {
            var now = DateTime.UtcNow;
            // Example: calls at 0.0 s, 1.5 s and 2.1 s make two system queries, at 0.0 s and 2.1
            // s, and the 1.5 s call reuses the first answer.
            if ((now - _lastNetworkCheck).TotalSeconds > 2.0)
            {
                _lastNetworkCheck = now;
                try
                {
                    _lastNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
                }
                catch
                {
                    _lastNetworkAvailable = true; // 조회 실패 시 네트워크 있음으로 간주
                }
            }
            return _lastNetworkAvailable;
        }

        public OfflineAwareTileSource(IHttpTileSource innerTileSource, IPersistentCache<byte[]>? persistentCache, int maxZoom)
        {
            _innerTileSource = innerTileSource;
            _persistentCache = persistentCache;
            _maxZoom = maxZoom;
        }

        /// <summary>
        /// Mapsui sees the inner source's schema, name and attribution unchanged.
        /// </summary>
        public ITileSchema Schema => _innerTileSource.Schema;
        public string Name => _innerTileSource.Name;
        public Attribution Attribution => _innerTileSource.Attribution;

        private static void PutRamCache(string key, byte[] bytes)
        {
            // 완전 비우기(Clear)는 이동 중 RAM 캐시가 증발하며 캐시 미스 폭주를 유발할 수 있어 보수적으로 적용한다.
            // 캐시 교체가 필요한 극단적인 경우에만 전체 삭제한다.
            if (_ramTileCache.Count > MaxRamCacheEntries)
            {
                // Example: with 1001 entries the next put empties the dictionary and leaves only
                // the new tile, so memory stays bounded at the cost of a burst of misses.
                _ramTileCache.Clear();
            }
            _ramTileCache[key] = bytes;
        }

        /// <summary>
        /// Empties the shared RAM cache for every layer at once; disk caches are left as they are.
        /// </summary>
        public static void ClearRamCache()
        {
            _ramTileCache.Clear();
        }

        public async Task<byte[]?> GetTileAsync(TileInfo tileInfo)
        {
            // Example with _maxZoom 19: levels 0 to 19 take the normal path, 20 to 24 are cropped
            // from level 19, and 25 or more, or a negative level, get the transparent tile at
            // once.
            if (tileInfo.Index.Level < 0 || tileInfo.Index.Level > _maxZoom + 5)
            {
                return MapTileSource.TransparentTileBytes;
            }

            if (tileInfo.Index.Level > _maxZoom)
            {
                try
                {
                    // Shifting right by diff divides by 2^diff: with _maxZoom 19 and a level-21
                    // tile at column 1001, diff is 2 and the parent column is 250.
                    int diff = tileInfo.Index.Level - _maxZoom;
                    int parentX = tileInfo.Index.Col >> diff;
                    int parentY = tileInfo.Index.Row >> diff;
                    var parentInfo = new TileInfo { Index = new TileIndex(parentX, parentY, _maxZoom), Extent = tileInfo.Extent };
                    // The parent's level equals _maxZoom, so the recursive call goes through the
                    // RAM, disk and network steps below rather than recursing again.
                    var parentBytes = await GetTileAsync(parentInfo).ConfigureAwait(false);
                    // The reference comparison spots the placeholder, so a failed parent falls
                    // through to the ancestor search; this relies on every path returning that
                    // same array instance.
                    if (parentBytes != null && parentBytes.Length > 0 && parentBytes != MapTileSource.TransparentTileBytes)
                    {
                        return MapTileSource.CropAndScaleTile(parentBytes, diff, tileInfo.Index.Col, tileInfo.Index.Row);
                    }
                }
                catch { }
                // 부모 줌 캐시를 잘라 스케일하는 폴백 체인으로 최종 PNG 반환 보장.
                return ScaleFromCachedAncestor(tileInfo) ?? MapTileSource.TransparentTileBytes;
            }

            // 1. RAM 캐시 우선 확인
            var ramKey = $"{_innerTileSource.Name}_{tileInfo.Index.Level}_{tileInfo.Index.Col}_{tileInfo.Index.Row}";
            // Example key: "Google Street_15_27900_12700". RAM hits skip the signature check
            // because only checked bytes are ever put into the dictionary.
            if (_ramTileCache.TryGetValue(ramKey, out var ramBytes))
            {
                return ramBytes;
            }

            // 2. FileCache에서 찾기. 실제 이미지 시그니처가 아닌 stale 파일은 무시한다.
            if (_persistentCache != null)
            {
                try
                {
                    // A valid hit is promoted into the RAM cache; any exception from the cache is
                    // swallowed and treated as a miss.
                    var cached = _persistentCache.Find(tileInfo.Index);
                    if (cached != null && cached.Length > 0 && MapTileSource.IsValidImage(cached))
                    {
                        PutRamCache(ramKey, cached);
                        return cached;
                    }
                }
                catch { }
            }

            // 3. 네트워크 상태 확인 (2초 캐시로 JNI/시스템 호출 1회). NIC가 죽은 상태에서
            //    매 타일마다 서킷 대기 없이 즉시 이웃 캐시로 폴백한다 (pan 스톨 방지).
            if (!IsNetworkAvailableCached())
            {
                return ScaleFromCachedAncestor(tileInfo) ?? MapTileSource.TransparentTileBytes;
            }

            // 4. Circuit Breaker: 최근 세마포어/HTTP 실패 후 일정 시간은 네트워크 시도를 즉시 생략하고 이웃 캐시로 폴백
            lock (_circuitLock)
            {
                // The breaker blocks only within ten seconds of the last failure; after that the
                // flag is still set, but requests try the network again, and the first success
                // clears it.
                if (_isCircuitBroken && (DateTime.UtcNow - _lastFailureTime) < _circuitBreakerInterval)
                {
                    return ScaleFromCachedAncestor(tileInfo) ?? MapTileSource.TransparentTileBytes;
                }
            }

            // Awaited outside the try, so the Release in finally runs only after a slot has
            // actually been taken.
            await _networkSemaphore.WaitAsync();
            try
            {
                // 세마포어 대기 중 Circuit Breaker가 작동했을 수 있으므로 한 번 더 확인 (Stale/Thundering Herd 방지)
                lock (_circuitLock)
                {
                    if (_isCircuitBroken && (DateTime.UtcNow - _lastFailureTime) < _circuitBreakerInterval)
                    {
                        return ScaleFromCachedAncestor(tileInfo) ?? MapTileSource.TransparentTileBytes;
                    }
                }

                // Uses the shared client with its three-second timeout and base-URL handler; a
                // timeout arrives as an exception and lands in the catch below.
                var bytes = await _innerTileSource.GetTileAsync(_tileHttpClient, tileInfo);
                // A body that is not PNG, JPEG, GIF or WebP counts as a failure and trips the
                // breaker, the same as an exception.
                if (bytes != null && bytes.Length > 0 && MapTileSource.IsValidImage(bytes))
                {
                    lock (_circuitLock)
                    {
                        _isCircuitBroken = false;
                    }
                    PutRamCache(ramKey, bytes);
                    return bytes;
                }

                // HttpClient 예외 없이 null 또는 이미지 시그니처가 아닌 본문을 반환하는 경우 (DNS 실패, Malformed PNG 등)
                lock (_circuitLock)
                {
                    _isCircuitBroken = true;
                    _lastFailureTime = DateTime.UtcNow;
                }
            }
            catch
            {
                // HTTP 실패 또는 타임아웃
                lock (_circuitLock)
                {
                    _isCircuitBroken = true;
                    _lastFailureTime = DateTime.UtcNow;
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early return inside the lock, so
                // each acquired slot is given back.
                _networkSemaphore.Release();
            }

            // Any failure falls back to the nearest cached ancestor or the placeholder, so this
            // method does not return null from this point.
            return ScaleFromCachedAncestor(tileInfo) ?? MapTileSource.TransparentTileBytes;
        }

        /// <summary>
        /// 요청 줌보다 낮은 부모/조상 줌을 FileCache에서 찾아서 잘라 스케일한다.
        /// </summary>
        private byte[]? ScaleFromCachedAncestor(TileInfo tileInfo)
        {
            // Without a disk cache no ancestor can be found; this holds for the V-World raw
            // sources, which are built with a null cache.
            if (_persistentCache == null) return null;
            int currentZoom = tileInfo.Index.Level;
            // The search starts one level below the requested level, or one below _maxZoom for
            // over-zoomed tiles, and walks up to level 0, returning the first valid cached tile it
            // finds.
            int maxSearchZoom = Math.Min(currentZoom, _maxZoom);
            for (int searchZoom = maxSearchZoom - 1; searchZoom >= 0; searchZoom--)
            {
                // Example: a level-15 tile at column 27901 with level 13 cached gives diff 2 and
                // parent column 6975, and CropAndScaleTile takes the 64-pixel block at x = 64.
                int diff = currentZoom - searchZoom;
                int parentX = tileInfo.Index.Col >> diff;
                int parentY = tileInfo.Index.Row >> diff;
                try
                {
                    var parentBytes = _persistentCache.Find(new TileIndex(parentX, parentY, searchZoom));
                    if (parentBytes != null && parentBytes.Length > 0 && MapTileSource.IsValidImage(parentBytes))
                    {
                        return MapTileSource.CropAndScaleTile(parentBytes, diff, tileInfo.Index.Col, tileInfo.Index.Row);
                    }
                }
                catch { }
            }

            return null;
        }
    }

    /// <summary>
    /// Produces V-World hybrid tiles by fetching satellite imagery and a label overlay through two
    /// OfflineAwareTileSource instances and painting the labels over the imagery; blended results
    /// are kept in their own disk cache.
    /// </summary>
    private sealed class VWorldHybridTileSource : ILocalTileSource
    {
        private readonly OfflineAwareTileSource _satelliteSource;
        private readonly OfflineAwareTileSource _labelSource;
        private readonly IPersistentCache<byte[]>? _persistentCache;
        private readonly int _maxZoom;

        public VWorldHybridTileSource(
            OfflineAwareTileSource satelliteSource,
            OfflineAwareTileSource labelSource,
            IPersistentCache<byte[]>? persistentCache,
            int maxZoom)
        {
            _satelliteSource = satelliteSource;
            _labelSource = labelSource;
            _persistentCache = persistentCache;
            _maxZoom = maxZoom;
        }

        public ITileSchema Schema => _satelliteSource.Schema;
        public string Name => "VWorld Hybrid Combined";
        public Attribution Attribution => _satelliteSource.Attribution;

        public async Task<byte[]?> GetTileAsync(TileInfo tileInfo)
        {
            // Same level bounds as OfflineAwareTileSource, so beyond _maxZoom + 5 neither inner
            // source is asked.
            if (tileInfo.Index.Level < 0 || tileInfo.Index.Level > _maxZoom + 5)
            {
                return MapTileSource.TransparentTileBytes;
            }

            // This cache holds only blended tiles, and a hit is returned without the signature
            // check used in OfflineAwareTileSource.
            if (_persistentCache != null)
            {
                try
                {
                    var cached = _persistentCache.Find(tileInfo.Index);
                    if (cached != null && cached.Length > 0)
                    {
                        return cached;
                    }
                }
                catch { }
            }

            // OfflineAwareTileSource가 각각 캐시/네트워크를 처리합니다.
            var satTask = _satelliteSource.GetTileAsync(tileInfo);
            // Both requests start before either is awaited, so they run concurrently, and each may
            // take its own download slot.
            var labelTask = _labelSource.GetTileAsync(tileInfo);

            await Task.WhenAll(satTask, labelTask).ConfigureAwait(false);

            // Result does not block here because WhenAll has already finished both tasks.
            var satelliteBytes = satTask.Result;
            var labelBytes = labelTask.Result;

            // Without imagery there is nothing to draw labels on, so the placeholder is returned
            // and nothing is cached; this check also depends on the placeholder being the same
            // array instance.
            if (satelliteBytes == null || satelliteBytes == MapTileSource.TransparentTileBytes)
            {
                return MapTileSource.TransparentTileBytes;
            }

            byte[] combined;
            if (labelBytes == null || labelBytes.Length == 0 || labelBytes == MapTileSource.TransparentTileBytes)
            {
                // When the label layer is missing, the combined tile holds plain satellite
                // imagery for that tile and is not stored in the cache.
                combined = satelliteBytes;
            }
            else
            {
                combined = BlendVWorldTiles(satelliteBytes, labelBytes);
            }

            // combined is the same reference as satelliteBytes both when labels were missing and
            // when BlendVWorldTiles fell back after a decode or drawing error, so neither case is
            // cached and a later request tries the blend again.
            if (_persistentCache != null && combined.Length > 0 && combined != satelliteBytes)
            {
                try
                {
                    // Only blended results are stored on disk, and a later request returns them
                    // from the cache check above.
                    _persistentCache.Add(tileInfo.Index, combined);
                }
                catch { }
            }

            return combined;
        }

        private byte[] BlendVWorldTiles(byte[] satelliteBytes, byte[] labelBytes)
        {
            try
            {
                using var satBitmap = SKBitmap.Decode(satelliteBytes);
                using var labelBitmap = SKBitmap.Decode(labelBytes);

                // SKBitmap.Decode returns null for bytes it cannot read; returning the satellite
                // array unchanged makes the caller treat the tile as not blended.
                if (satBitmap == null) return satelliteBytes;
                if (labelBitmap == null) return satelliteBytes;

                // The output takes the satellite tile's size, and the canvas starts transparent,
                // so any area the satellite image does not cover stays transparent.
                using var bitmap = new SKBitmap(satBitmap.Width, satBitmap.Height);
                using var canvas = new SKCanvas(bitmap);

                canvas.Clear(SKColors.Transparent);
                canvas.DrawBitmap(satBitmap, 0, 0);

                // 라벨은 항상 satellite 전체 영역에 stretch로 매핑해 전체 타일을 덮는다.
                var labelDestRect = new SKRect(0, 0, satBitmap.Width, satBitmap.Height);
                canvas.DrawBitmap(labelBitmap, labelDestRect);

                canvas.Flush();

                using var image = SKImage.FromBitmap(bitmap);
                // The output is PNG whatever the satellite format was, matching the png extension
                // of the combined cache.
                using var data = image.Encode(SKEncodedImageFormat.Png, 90);
                return data.ToArray();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[GcsX] VWorld blend error: {ex.Message}");
                return satelliteBytes;
            }
        }
    }

    /// <summary>
    /// 타일 레이어 생성 헬퍼 (오프라인 캐싱 및 백그라운드 지원 포함)
    /// </summary>
    public static TileLayer CreateTileLayer(string url, string name, int maxZoom = 19, string extension = "png")
    {
        // 로컬 FileCache 생성
        FileCache? fileCache = null;
        try
        {
            // Each layer gets its own folder under local app data: "Google Street" maps to
            // MapCache/Google Street, and characters not allowed in file names are removed, so
            // "a:b" becomes "ab".
            string cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GcsX", "MapCache");
            string safeLayerName = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
            string layerCacheDir = Path.Combine(cacheRoot, safeLayerName);
            
            if (!Directory.Exists(layerCacheDir))
            {
                Directory.CreateDirectory(layerCacheDir);
            }
            // The extension only sets how cached files are named; Google Satellite tiles, for
            // example, are stored as jpg.
            fileCache = new FileCache(layerCacheDir, extension);
        }
        catch (Exception ex)
        {
            // On failure fileCache stays null and the layer still works, without disk caching or
            // ancestor fallback.
            System.Diagnostics.Debug.WriteLine($"[GcsX] 지도 캐시 폴더 생성 오류 ({name}): {ex.Message}");
        }

        // HttpTileSource 생성
        var httpTileSource = new BruTile.Web.HttpTileSource(
            new GlobalSphericalMercator(0, maxZoom),
            url,
            null,
            null,
            name,
            fileCache, // 다운로드 동시에 로컬 파일캐시에 저장
            null,
            req =>
            {
                // Every request carries this User-Agent; the base-URL rewrite happens later, in
                // the shared client's handler.
                req.Headers.UserAgent.ParseAdd("GcsX/1.0");
            });

        // The same FileCache goes to the inner source, which saves downloads into it, and to the
        // wrapper, which reads from it and searches it for ancestors.
        var tileSource = new OfflineAwareTileSource(httpTileSource, fileCache, maxZoom);

        // TileLayer 생성
        return new TileLayer(tileSource, minTiles: 400, maxTiles: 600);
    }

    /// <summary>
    /// BruTile SDK 타일 제공자 기반 Bing 레이어 생성
    /// (파일캐시/오프라인 폴백 적용)
    /// </summary>
    private static TileLayer? CreateBingLayer(KnownTileSource sourceType, string name)
    {
        try
        {
            // If creation throws, the error is logged and null is returned, which CreateLayer
            // passes on to its caller.
            var httpTileSource = KnownTileSources.Create(
                sourceType,
                "YOUR_BING_MAPS_KEY", // Bing Maps Key
                null,
                // BruTile refuses to send a tile request without a User-Agent, as for the other layers.
                req => req.Headers.UserAgent.ParseAdd("GcsX/1.0"),
                0,
                20);

            if (httpTileSource != null)
            {
                // 로컬 FileCache 생성
                FileCache? fileCache = null;
                try
                {
                    string cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GcsX", "MapCache");
                    string safeLayerName = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
                    string layerCacheDir = Path.Combine(cacheRoot, safeLayerName);
                    
                    if (!Directory.Exists(layerCacheDir))
                    {
                        Directory.CreateDirectory(layerCacheDir);
                    }
                    // Bing tiles are cached with the jpg extension for every style, roads
                    // included.
                    fileCache = new FileCache(layerCacheDir, "jpg");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[GcsX] Bing 캐시 폴더 생성 오류 ({name}): {ex.Message}");
                }

                // Network fetches stop at level 19 here; levels 20 to 24 are cropped from level-19
                // tiles.
                var tileSource = new OfflineAwareTileSource(httpTileSource, fileCache, 19);
                return new TileLayer(tileSource, minTiles: 400, maxTiles: 600);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[GcsX] Bing 타일 제공자 생성 실패 ({name}): {ex.Message}");
        }

        return null;
    }

    private static TileLayer CreateVWorldHybridLayer(string apiKey)
    {
        // The raw sources get no file cache and names of their own, so their RAM cache keys do not
        // collide with the standalone VWorld Satellite layer, and only blended tiles reach disk.
        var satelliteHttpTileSource = new BruTile.Web.HttpTileSource(
            new GlobalSphericalMercator(0, 19),
            $"https://api.vworld.kr/req/wmts/1.0.0/{apiKey}/Satellite/{{z}}/{{y}}/{{x}}.jpeg",
            null,
            null,
            "VWorld Satellite Raw",
            null,
            null,
            req =>
            {
                req.Headers.UserAgent.ParseAdd("GcsX/1.0");
            });

        // Labels come from V-World's Hybrid layer as PNG and are drawn over the satellite JPEG in
        // BlendVWorldTiles.
        var labelHttpTileSource = new BruTile.Web.HttpTileSource(
            new GlobalSphericalMercator(0, 19),
            $"https://api.vworld.kr/req/wmts/1.0.0/{apiKey}/Hybrid/{{z}}/{{y}}/{{x}}.png",
            null,
            null,
            "VWorld Hybrid Raw",
            null,
            null,
            req =>
            {
                req.Headers.UserAgent.ParseAdd("GcsX/1.0");
            });

        // With a null cache these wrappers go straight to the placeholder when a download fails,
        // since ancestor scaling needs a disk cache.
        var satelliteSource = new OfflineAwareTileSource(satelliteHttpTileSource, null, 19);
        var labelSource = new OfflineAwareTileSource(labelHttpTileSource, null, 19);

        BruTile.Cache.FileCache? fileCache = null;
        try
        {
            string cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GcsX", "MapCache");
            string layerCacheDir = Path.Combine(cacheRoot, "VWorldHybridCombined");
            if (!Directory.Exists(layerCacheDir))
            {
                Directory.CreateDirectory(layerCacheDir);
            }
            // Blended tiles are stored as png in their own folder, apart from the standalone
            // V-World layers.
            fileCache = new BruTile.Cache.FileCache(layerCacheDir, "png");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[GcsX] VWorld Hybrid 캐시 폴더 생성 오류: {ex.Message}");
        }

        var hybridSource = new VWorldHybridTileSource(satelliteSource, labelSource, fileCache, 19);
        return new TileLayer(hybridSource, minTiles: 400, maxTiles: 600);
    }

    public static bool IsValidImage(byte[] bytes)
    {
        // Only the leading signature bytes are checked, not whether the rest decodes; arrays
        // shorter than four bytes are rejected, and WebP also needs at least twelve.
        if (bytes == null || bytes.Length < 4) return false;
        // PNG
        if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return true;
        // JPEG
        if (bytes[0] == 0xFF && bytes[1] == 0xD8) return true;
        // GIF
        if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46) return true;
        // WebP
        if (bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
            bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) return true;
        return false;
    }

    public static byte[] CropAndScaleTile(byte[] parentBytes, int diff, int col, int row)
    {
        try
        {
            using var srcBitmap = SKBitmap.Decode(parentBytes);
            if (srcBitmap == null)
            {
                // Undecodable input is returned unchanged, as is the input for anything that
                // throws below, so the caller always gets bytes back.
                return parentBytes;
            }

            // Parent tiles are assumed to be 256 pixels square.
            int tileSize = 256; 
            // Example with diff 2: cropSize is 64 and subTiles is 4, so one 64 by 64 block of the
            // parent becomes a whole child tile; from diff 9 on, 256 >> diff is 0, so at least one
            // pixel is taken.
            int cropSize = tileSize >> diff;
            if (cropSize <= 0) cropSize = 1;

            int subTiles = 1 << diff;
            // The mask keeps the low diff bits of the child's column and row, which give its
            // position inside the parent.
            int mask = subTiles - 1;

            // Example with diff 2 and column 1001: 1001 & 3 is 1, so srcX is 64.
            int srcX = (col & mask) * cropSize;
            // Rows count from the top within the parent: the parent's top pixel row holds the
            // sub-tile with the lowest row index under this scheme. Example with diff 2: row 5
            // gives row & 3 = 1, so srcY = 1 * 64 = 64.
            int srcY = (row & mask) * cropSize;

            using var bitmap = new SKBitmap(tileSize, tileSize);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);

            var sourceRect = new SKRect(srcX, srcY, srcX + cropSize, srcY + cropSize);
            var destRect = new SKRect(0, 0, tileSize, tileSize);

            using var paint = new SKPaint { IsAntialias = true };
            
            canvas.DrawBitmap(srcBitmap, sourceRect, destRect, paint);
            canvas.Flush();

            using var image = SKImage.FromBitmap(bitmap);
            // The result is always PNG, regardless of the parent's format.
            using var data = image.Encode(SKEncodedImageFormat.Png, 90);
            return data.ToArray();
        }
        catch
        {
            return parentBytes;
        }
    }
}
