using System.IO.Compression;
using System.Text.Json;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// The official ArduPilot firmware manifest and the company catalogue, each kept as a file in
/// <see cref="CacheStore.FirmwareDirectory"/> and fetched again only when asked (force), and the
/// download of one build into that folder, checked against the git blob SHA-1 the catalogue carries.
/// Only .apj builds are listed, the one format this program flashes.
/// </summary>
public sealed class ApFirmwareService
{
    public const string DefaultManifestUrl = "https://firmware.ardupilot.org/manifest.json.gz";

    // Environment settings that point the lists and downloads elsewhere, e.g. at a server on this machine.
    static readonly string ManifestUrl = Setting("GCSX_FIRMWARE_MANIFEST_URL") ?? DefaultManifestUrl;
    static readonly string CompanyTreeUrl = Setting("GCSX_COMPANY_FIRMWARE_TREE_URL") ?? CompanyFirmwareCatalog.TreeUrl;
    static readonly string? CompanyRawBase = Setting("GCSX_COMPANY_FIRMWARE_RAW_BASE");

    static readonly HttpClient Http = CreateHttp();

    static string ManifestCachePath => Path.Combine(CacheStore.FirmwareDirectory, "manifest.json.gz");
    static string CompanyCachePath => Path.Combine(CacheStore.FirmwareDirectory, "company_tree.json");

    public bool HasCachedManifest => File.Exists(ManifestCachePath);

    /// <summary>The official .apj builds: from the saved manifest, or downloaded when forced or none is saved.</summary>
    public Task<List<ApFirmwareInfo>> GetFirmwareAsync(bool force, CancellationToken ct) =>
        LoadAsync(ManifestUrl, ManifestCachePath, force, ParseManifest, ct);

    /// <summary>The company builds from the catalogue's file tree, saved or downloaded like the manifest.</summary>
    public Task<List<ApFirmwareInfo>> GetCompanyFirmwareAsync(bool force, CancellationToken ct) =>
        LoadAsync(CompanyTreeUrl, CompanyCachePath, force, ParseCompanyTree, ct);

    static async Task<List<ApFirmwareInfo>> LoadAsync(string url, string cachePath, bool force,
        Func<byte[], List<ApFirmwareInfo>> parse, CancellationToken ct)
    {
        if (!force && File.Exists(cachePath))
            return parse(await File.ReadAllBytesAsync(cachePath, ct).ConfigureAwait(false));

        var data = await Http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
        // Parsed before it is saved, so a broken answer never replaces a good saved list.
        var list = await Task.Run(() => parse(data), ct).ConfigureAwait(false);
        Directory.CreateDirectory(CacheStore.FirmwareDirectory);
        await File.WriteAllBytesAsync(cachePath, data, ct).ConfigureAwait(false);
        return list;
    }

    /// <summary>Downloads the build into the firmware folder and returns the file's path.</summary>
    public async Task<string> DownloadAsync(ApFirmwareInfo firmware, IProgress<double> progress, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(firmware.Url))
            throw new InvalidOperationException("This firmware entry has no download address.");

        using var response = await Http.GetAsync(firmware.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;
        using var data = new MemoryStream();
        await using (var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        {
            var buffer = new byte[81920];
            int n;
            while ((n = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                data.Write(buffer, 0, n);
                if (total > 0)
                    progress.Report((double)data.Length / total.Value);
            }
        }

        var bytes = data.ToArray();
        if (!string.IsNullOrEmpty(firmware.GitBlobSha)
            && !string.Equals(CompanyFirmwareCatalog.GitBlobSha1(bytes), firmware.GitBlobSha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The downloaded file does not match the catalogue (git blob {firmware.GitBlobSha}); it was not saved.");

        Directory.CreateDirectory(CacheStore.FirmwareDirectory);
        var path = Path.Combine(CacheStore.FirmwareDirectory, LocalName(firmware));
        // Written beside the target first, so a cancelled write never leaves half a file under the real name.
        var part = path + ".part";
        await File.WriteAllBytesAsync(part, bytes, ct).ConfigureAwait(false);
        File.Move(part, path, overwrite: true);
        progress.Report(1);
        return path;
    }

    /// <summary>Company files already have unique names; official ones are all called e.g. arducopter.apj.</summary>
    static string LocalName(ApFirmwareInfo f)
    {
        var file = Uri.UnescapeDataString(Path.GetFileName(new Uri(f.Url!).AbsolutePath));
        var name = f.CompanyBuild != null ? file : $"{f.Platform}_{f.ReleaseType}_{f.Version}_{file}";
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    /// <summary>manifest.json.gz: <c>{"firmware":[{…}]}</c>.</summary>
    static List<ApFirmwareInfo> ParseManifest(byte[] gzip)
    {
        using var json = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("firmware", out var firmware) || firmware.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The firmware manifest has no firmware list.");

        var list = new List<ApFirmwareInfo>();
        foreach (var f in firmware.EnumerateArray())
        {
            if (!string.Equals(Text(f, "format"), "apj", StringComparison.OrdinalIgnoreCase))
                continue;
            list.Add(new ApFirmwareInfo
            {
                VehicleType = Text(f, "vehicletype"),
                Platform = Text(f, "platform"),
                ReleaseType = Text(f, "mav-firmware-version-type"),
                Format = "apj",
                Version = Text(f, "mav-firmware-version"),
                VersionStr = Text(f, "mav-firmware-version-str"),
                Url = Text(f, "url"),
                MavType = Text(f, "mav-type"),
                Latest = int.TryParse(Text(f, "latest"), out int latest) ? latest : 0,
            });
        }
        return list;
    }

    static List<ApFirmwareInfo> ParseCompanyTree(byte[] json)
    {
        var list = CompanyFirmwareCatalog.ParseTree(CompanyFirmwareCatalog.ParseTreeBlobs(json));
        if (CompanyRawBase != null)
        {
            var original = CompanyFirmwareCatalog.RawUrl("");
            foreach (var f in list)
                if (f.Url != null && f.Url.StartsWith(original, StringComparison.Ordinal))
                    f.Url = CompanyRawBase + f.Url[original.Length..];
        }
        return list;
    }

    /// <summary>Manifest values are strings, except some that are numbers.</summary>
    static string? Text(JsonElement e, string name) =>
        !e.TryGetProperty(name, out var v) ? null
        : v.ValueKind == JsonValueKind.String ? v.GetString()
        : v.ValueKind == JsonValueKind.Number ? v.GetRawText()
        : null;

    static string? Setting(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

    static HttpClient CreateHttp()
    {
        var http = new HttpClient();
        // GitHub's API refuses requests without a User-Agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GcsX/1.0");
        return http;
    }
}
