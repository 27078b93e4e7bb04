/*
 * Gathers the on-disk locations of downloaded caches, measures how big each one is and deletes
 * their contents. The locations are map tile subfolders, the firmware folder, the parameter
 * description file and the native library folder. Enumerate builds the entry list. Measure and
 * Clear each take one entry and branch on IsDirectory, and FormatSize turns byte counts into text.
 * Exceptions are caught and turned into empty or partial results rather than thrown to the caller.
 */
using System.Globalization;

namespace GcsX.Services;

/// <summary>
/// 다운로드 캐시 저장소. 지도 타일 · 펌웨어 · 파라미터 설명 · 동영상 라이브러리의 위치를 모으고,
/// 크기를 재고 비우는 기능을 제공한다.
/// </summary>
public static class CacheStore
{
    static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Map tiles and the native library live under LocalApplicationData, while firmware and
    /// parameter metadata live under ApplicationData.
    /// </summary>
    public static string MapCacheDirectory => Path.Combine(LocalAppData, "GcsX", "MapCache");
    public static string FirmwareDirectory => Path.Combine(AppData, "GcsX", "firmware");
    public static string ParameterMetadataFile => Path.Combine(AppData, "GcsX", "apm_pdef_cache.xml");
    public static string NativeDirectory => Path.Combine(LocalAppData, "GcsX", "native");

    /// <summary>지도 캐시는 서브폴더마다 항목으로 올린다 — 전체를 한 덩어리로 보이면 지우는 단위가 너무 거칠다.</summary>
    public static IReadOnlyList<CacheEntry> Enumerate()
    {
        var list = new List<CacheEntry>();

        try
        {
            if (Directory.Exists(MapCacheDirectory))
            {
                var dirs = new List<string>(Directory.EnumerateDirectories(MapCacheDirectory));
                // Sorting fixes the listing order, which file system enumeration does not
                // guarantee.
                dirs.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (var d in dirs)
                {
                    list.Add(new CacheEntry(
                        CacheKind.MapTiles,
                        "지도 · " + Path.GetFileName(d),
                        d, true, true,
                        "다시 받으려면 인터넷이 필요합니다. 오프라인 현장에 나가기 전에는 지우지 마십시오."));
                }
            }
        }
        catch
        {
            // 캐시 폴더를 못 열어도 다른 항목은 보여 줘야 한다.
        }

        // These three entries are added even when their paths do not exist yet; Measure and Clear
        // treat a missing path as empty.
        list.Add(new CacheEntry(
            CacheKind.Firmware,
            "펌웨어 다운로드", FirmwareDirectory, true, true,
            "받아 둔 .apj 와 펌웨어 목록. 다음 조회 때 다시 받습니다."));

        // The false marks a single file, so Measure and Clear take their FileInfo branch for it.
        list.Add(new CacheEntry(
            CacheKind.ParameterMetadata,
            "파라미터 설명", ParameterMetadataFile, false, true,
            "파라미터 설명 XML. 다음 실행 때 다시 받습니다."));

        list.Add(new CacheEntry(
            CacheKind.NativeLibrary,
            "동영상 라이브러리 (libmpv)", NativeDirectory, true, false,
            "지우면 다음 영상 재생 때 다시 내려받습니다 — 오프라인이면 영상이 나오지 않습니다."));

        return list;
    }

    public static CacheSize Measure(CacheEntry entry)
    {
        try
        {
            if (!entry.IsDirectory)
            {
                var f = new FileInfo(entry.Path);
                return f.Exists ? new CacheSize(f.Length, 1) : CacheSize.Empty;
            }

            if (!Directory.Exists(entry.Path))
            {
                return CacheSize.Empty;
            }

            long bytes = 0;
            int files = 0;
            // The search recurses into every subfolder, and the per-file try means an unreadable
            // file is left out of the totals instead of ending the count.
            foreach (var f in Directory.EnumerateFiles(entry.Path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    bytes += new FileInfo(f).Length;
                    files++;
                }
                catch
                {
                    // 길이를 읽지 못한 파일은 건너뛴다.
                }
            }
            return new CacheSize(bytes, files);
        }
        catch
        {
            // If enumeration fails partway, the partial count is dropped and Empty is returned.
            return CacheSize.Empty;
        }
    }

    /// <summary>
    /// 지운다. 파일을 하나씩 지우므로 잠긴 파일 하나 때문에 전체가 실패하지 않고,
    /// 지우지 못한 파일은 개수로 돌려준다.
    /// </summary>
    public static CacheClearResult Clear(CacheEntry entry)
    {
        long freed = 0;
        int deleted = 0, locked = 0;

        // Reads the length before deleting, because it cannot be read afterwards; a file whose
        // length cannot be read is skipped and counted neither as deleted nor as locked.
        void DeleteFile(string path)
        {
            long len;
            try { len = new FileInfo(path).Length; }
            catch { return; }

            try
            {
                File.Delete(path);
                freed += len;
                deleted++;
            }
            catch
            {
                // 사용 중인 파일은 남는다. 개수를 세어 사용자에게 보여 준다.
                locked++;
            }
        }

        try
        {
            if (!entry.IsDirectory)
            {
                if (File.Exists(entry.Path))
                {
                    DeleteFile(entry.Path);
                }
                return new CacheClearResult(freed, deleted, locked);
            }

            if (!Directory.Exists(entry.Path))
            {
                return new CacheClearResult(0, 0, 0);
            }

            // Files go first, so folders can be empty by the time the folder pass runs; the
            // entry's own root folder is never removed.
            foreach (var f in Directory.EnumerateFiles(entry.Path, "*", SearchOption.AllDirectories))
            {
                DeleteFile(f);
            }

            // 깊은 폴더부터, 비어 있는 폴더만 지운다.
            var dirs = new List<string>(Directory.EnumerateDirectories(entry.Path, "*", SearchOption.AllDirectories));
            // A child path is always longer than its parent, so longest-first sorting handles
            // "a/b/c" before "a/b", letting "a/b" become empty in the same pass.
            dirs.Sort((a, b) => b.Length.CompareTo(a.Length));
            foreach (var d in dirs)
            {
                try
                {
                    // The emptiness check leaves folders that still hold locked files in place.
                    if (Directory.Exists(d) && IsEmpty(d))
                    {
                        Directory.Delete(d);
                    }
                }
                catch
                {
                    // 잠긴 파일이 남아 비워지지 않는 폴더 — 다음에 다시 누르면 된다.
                }
            }
        }
        catch
        {
            // 디렉터리 열거 자체가 실패하면 지금까지 비운 만큼만 돌려준다.
        }

        return new CacheClearResult(freed, deleted, locked);
    }

    static bool IsEmpty(string dir)
    {
        // Stops at the first entry instead of listing the whole folder.
        using var e = Directory.EnumerateFileSystemEntries(dir).GetEnumerator();
        return !e.MoveNext();
    }

    public static string FormatSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 B";
        }
        if (bytes < 1024)
        {
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }
        string[] unit = { "KB", "MB", "GB", "TB" };
        double v = bytes / 1024.0;
        int i = 0;
        // Each step up divides by 1024 and stops at TB. For example, 5,000,000 bytes gives 4882.8
        // KB, then 4.77, which prints as "4.8 MB".
        while (v >= 1024 && i < unit.Length - 1)
        {
            v /= 1024;
            i++;
        }
        // KB values print as whole numbers; larger units keep one decimal.
        string fmt = i == 0 ? "0" : "0.0";
        return v.ToString(fmt, CultureInfo.InvariantCulture) + " " + unit[i];
    }
}
