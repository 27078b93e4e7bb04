using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// 회사가 빌드한 ArduPilot 펌웨어 카탈로그.
///
/// GitHub 공개 저장소의 <c>main</c> 브랜치를 펌웨어 보관소로 쓴다. 폴더 이름 자체가 메타데이터다.<para/>
///
/// 폴더 규약: <c>{root}/Ardupilot {major}.{minor}.{patch}_{build}/&lt;vehicle&gt;_&lt;platform&gt;_&lt;major minor patch&gt;_&lt;build&gt;.apj</c>
/// </summary>
public static class CompanyFirmwareCatalog
{
    /// <summary>저장소 전체 파일 목록(재귀).</summary>
    public const string TreeUrl = "https://api.github.com/repos/calvotro/ArdupilotRelease/git/trees/main?recursive=1";

    const string RawBase = "https://raw.githubusercontent.com/calvotro/ArdupilotRelease/main/";

    /// <summary>저장소 안에서 회사 빌드가 들어 있는 최상위 폴더 이름.</summary>
    public const string RootFolder = "dortebex";

    /// <summary>버전 문자열에 붙는 회사 빌드 표시.</summary>
    public const string Label = "DorteBex";

    /// <summary>
    /// git tree 응답에서 <c>&quot;blob&quot;</c> 항목의 경로와 sha 를 꺼낸다.
    /// </summary>
    public static List<(string Path, string Sha)> ParseTreeBlobs(byte[] json)
    {
        var blobs = new List<(string, string)>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("tree", out var tree) || tree.ValueKind != JsonValueKind.Array)
        {
            return blobs;
        }
        foreach (var leaf in tree.EnumerateArray())
        {
            if (!leaf.TryGetProperty("type", out var t) || t.GetString() != "blob" ||
                !leaf.TryGetProperty("path", out var p))
            {
                continue;
            }
            var path = p.GetString();
            // Entries with a null or empty path are dropped here, so every later path has a length
            // of at least one.
            if (path is not { Length: > 0 })
            {
                continue;
            }

            // A missing or non-string sha becomes null despite the non-null tuple type, so later
            // consumers must allow for a null sha.
            string sha = leaf.TryGetProperty("sha", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString()!
                : null!;
            blobs.Add((path, sha));
        }
        return blobs;
    }

    public static List<string> ParseTreePaths(byte[] json)
    {
        var paths = new List<string>();
        foreach (var blob in ParseTreeBlobs(json))
        {
            paths.Add(blob.Path);
        }
        return paths;
    }

    /// <summary>git tree 목록 → .apj 후보. 규약에 맞지 않는 경로는 건너뛴다.</summary>
    public static List<ApFirmwareInfo> ParseTree(IEnumerable<string> paths)
    {
        var list = new List<ApFirmwareInfo>();
        foreach (var path in paths)
        {
            var info = ParsePath(path);
            if (info is not null)
            {
                list.Add(info);
            }
        }
        return list;
    }

    /// <summary>경로와 함께 blob sha 를 넘기면 항목에 담는다 — 다운로드한 바이트를 확인하는 데 쓴다.</summary>
    public static List<ApFirmwareInfo> ParseTree(IEnumerable<(string Path, string Sha)> blobs)
    {
        var list = new List<ApFirmwareInfo>();
        foreach (var blob in blobs)
        {
            var info = ParsePath(blob.Path, blob.Sha);
            if (info is not null)
            {
                list.Add(info);
            }
        }
        return list;
    }

    /// <summary>
    /// git 이 blob 에 매기는 SHA-1 (<c>"blob {길이}\0"</c> + 내용), 소문자 16진수.
    /// </summary>
    public static string GitBlobSha1(ReadOnlySpan<byte> content)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        // The header uses the byte length of the content, and the terminating NUL is part of the
        // hashed data; for 3 bytes the header is "blob 3" followed by a zero byte.
        hash.AppendData(Encoding.ASCII.GetBytes($"blob {content.Length}\0"));
        hash.AppendData(content);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary><c>{root}/Ardupilot 4.6.2_1234/arduplane_hex_462_1234.apj</c> → 항목. 규약에 맞지 않으면 null.</summary>
    public static ApFirmwareInfo? ParsePath(string path, string? blobSha = null)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        var parts = path.Split('/');
        // Only files exactly one folder below the root are accepted; deeper nesting or files
        // directly in the root are ignored.
        if (parts.Length != 3 ||
            !string.Equals(parts[0], RootFolder, StringComparison.Ordinal))
        {
            return null;
        }

        var dir = FolderPattern.Match(parts[1]);
        var file = FilePattern.Match(parts[2]);
        if (!dir.Success || !file.Success)
        {
            return null;
        }

        if (!VehicleMap.TryGetValue(file.Groups[1].Value, out var vehicle))
        {
            return null;
        }

        string platform = file.Groups[2].Value;
        string fileMaj = file.Groups[3].Value;
        string fileMin = file.Groups[4].Value;
        string major = dir.Groups[1].Value;
        string minor = dir.Groups[2].Value;
        string patch = dir.Groups[3].Value;
        string build = dir.Groups[4].Value;

        // 폴더에 적힌 버전(4.6.2)과 파일에 적힌 버전(462)이 다르면 버린다.
        if (!string.Equals(major + minor + patch, fileMaj, StringComparison.Ordinal))
        {
            return null;
        }

        // 폴더 끝 번호(_1234)와 파일 끝 번호가 다르면 버린다.
        if (!string.Equals(build, fileMin, StringComparison.Ordinal))
        {
            return null;
        }

        // The build digits already matched a regex, but a value too large for int still fails here
        // and the entry is dropped.
        if (!int.TryParse(build, out int buildNumber))
        {
            return null;
        }

        // int.Parse drops leading zeros, so a folder written 04.06.02 yields version 4.6.2.
        string version = $"{int.Parse(major)}.{int.Parse(minor)}.{int.Parse(patch)}";
        string wide = $"{version} ({Label} #{build})";

        return new ApFirmwareInfo
        {
            VehicleType = vehicle,
            Platform = platform,
            ReleaseType = "OFFICIAL",
            Format = "apj",
            Version = version,
            VersionStr = wide,
            CompanyBuild = buildNumber,
            GitBlobSha = blobSha,
            Url = RawUrl(path)
        };
    }

    /// <summary>경로 조각마다 이스케이프한 저장소 원본 파일 URL.</summary>
    public static string RawUrl(string path) =>
        RawBase + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// 표준 ArduPilot 펌웨어 목록 뒤에 회사 빌드를 붙인다.
    /// 플랫폼 이름이 대소문자만 다르면 표준 목록의 표기로 맞춘다.
    /// </summary>
    public static List<ApFirmwareInfo> Merge(
        IEnumerable<ApFirmwareInfo> official,
        IEnumerable<ApFirmwareInfo> company)
    {
        // A null list on either side is treated as empty, and company builds always come after the
        // official entries without removing duplicates.
        var list = new List<ApFirmwareInfo>(official ?? Array.Empty<ApFirmwareInfo>());

        // The first spelling seen for a platform wins; later entries that differ only in case do
        // not replace it.
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in list)
        {
            if (!string.IsNullOrWhiteSpace(f.Platform))
            {
                seen.TryAdd(f.Platform!, f.Platform!);
            }
        }

        foreach (var f in company ?? Array.Empty<ApFirmwareInfo>())
        {
            // This changes the Platform of the caller's company objects in place, not of copies.
            if (f.Platform is not null && seen.TryGetValue(f.Platform, out var spelling))
            {
                f.Platform = spelling;
            }

            list.Add(f);
        }

        return list;
    }

    static readonly Regex FolderPattern = new(@"^Ardupilot (\d+)\.(\d+)\.(\d+)_(\d+)$", RegexOptions.CultureInvariant);
    static readonly Regex FilePattern = new(@"^([a-z]+)_(.+)_(\d+)_(\d+)\.apj$", RegexOptions.CultureInvariant);

    /// <summary>펌웨어 파일 접두어 → 기체 종류.</summary>
    static readonly IReadOnlyDictionary<string, string> VehicleMap = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["arducopter"] = "Copter",
        ["arduplane"] = "Plane",
        ["ardurover"] = "Rover",
        ["ardusub"] = "Sub",
        ["antennatracker"] = "AntennaTracker"
    };
}
