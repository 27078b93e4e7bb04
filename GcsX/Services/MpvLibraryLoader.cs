/*
 * Makes the libmpv native library available to P/Invoke declarations that import the name "mpv".
 * On Linux it loads the system library. On Windows it tries the application folder, then a cache
 * directory, then a background download. The static constructor routes that name to whichever
 * handle was loaded, so loading has to finish before the first mpv call. StatusText carries
 * progress or failure text for the UI.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GcsX.Models;

namespace GcsX.Services;

public static class MpvLibraryLoader
{
    /// <summary>
    /// Guards only _inFlight, so two callers cannot both start a download.
    /// </summary>
    private static readonly object _gate = new();
    private static bool _inFlight;
    private const string DllName = "libmpv-2.dll";
    private const string LinuxLibName = "libmpv.so.2"; // Debian/Ubuntu package libmpv2
    /// <summary>Library name the mpv P/Invokes use; it resolves to the library loaded here.</summary>
    public const string ImportName = "mpv";
    private static IntPtr _handle;
    private const string DownloadUrl = "https://downloads.example/gcsx/lib/libmpv-2.dll";
    // Hex SHA-256 of the DLL, e.g. "1a2b…". Empty means "no pin" — size/PE/load checks still run.
    private const string ExpectedSha256 = "";

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string lpLibFileName);

    /// <summary>
    /// Before any load, and for every other name, the resolver returns IntPtr.Zero, which makes the
    /// runtime fall back to its default probing.
    /// </summary>
    static MpvLibraryLoader() => NativeLibrary.SetDllImportResolver(typeof(MpvLibraryLoader).Assembly,
        (name, _, _) => name == ImportName ? _handle : IntPtr.Zero);

    public static bool IsLoaded { get; private set; }
    public static string StatusText { get; private set; } = "";

    private static string CachePath => Path.Combine(CacheStore.NativeDirectory, DllName);

    public static bool TryLoadLocal()
    {
        if (IsLoaded) return true;
        // The Linux load result is stored in IsLoaded and returned in one step.
        if (OperatingSystem.IsLinux()) return IsLoaded = NativeLibrary.TryLoad(LinuxLibName, out _handle); // the system's libmpv
        if (!OperatingSystem.IsWindows()) return false;

        string app = Path.Combine(AppContext.BaseDirectory, DllName);
        if (File.Exists(app) && TryLoad(app)) return true;     // ① Installation location
        if (File.Exists(CachePath) && TryLoad(CachePath)) return true; // ② What was downloaded earlier
        return false;
    }

    public static void BeginEnsureLoaded()
    {
        if (!OperatingSystem.IsWindows())
        {
            StatusText = !OperatingSystem.IsLinux() ? "RTSP 영상은 현재 Windows와 Linux 버전에서만 지원됩니다."
                : TryLoadLocal() ? "" : "libmpv2 패키지가 필요합니다 (apt-get install libmpv2).";
            return;
        }
        lock (_gate)
        {
            // Returns early when the library is already loaded or a download is running.
            if (IsLoaded || _inFlight) return;
            _inFlight = true;
        }
        _ = Task.Run(async () =>
        {
            // Network and file exceptions become failure text. The finally block clears the flag
            // so a later call can retry.
            try { await DownloadAndLoadAsync(); }
            catch (Exception) { StatusText = "비디오 구성요소 다운로드 실패"; }
            finally { lock (_gate) _inFlight = false; }
        });
    }

    private static async Task DownloadAndLoadAsync()
    {
        // A local copy, such as one cached by an earlier run, is used first so no download is
        // needed.
        if (TryLoadLocal()) return;

        string cached = CachePath;
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        // The download goes to a .tmp file and moves to the cache path only after verification, so
        // TryLoadLocal never sees a partial or rejected file.
        string tmp = cached + ".tmp";
        StatusText = "비디오 구성요소 다운로드 중...";

        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using (var response = await http.GetAsync(DownloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            // Without a Content-Length header, total is -1 and no percentage is shown.
            long total = response.Content.Headers.ContentLength ?? -1;
            await using var src = await response.Content.ReadAsStreamAsync();
            await using var dst = File.Create(tmp);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buffer)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // For example, 40,000,000 of 80,000,000 bytes gives 4,000,000,000 / 80,000,000 =
                // 50%. Multiplying before dividing in long arithmetic keeps the integer division
                // from truncating to 0.
                if (total > 0) StatusText = $"비디오 구성요소 다운로드 중... {(int)(done * 100 / total)}%";
            }
        }

        if (!VerifyDownload(tmp))
        {
            try { File.Delete(tmp); } catch { }
            StatusText = "비디오 구성요소 검증 실패";
            return;
        }
        File.Move(tmp, cached, overwrite: true);
        if (TryLoad(cached))
        {
            StatusText = "";
        }
    }

    // Reject wrong size, missing "MZ" header and (when the pin is set) hash mismatches.

    private static bool VerifyDownload(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // Any file under 1,000,000 bytes is rejected before its header is read.
            if (!fi.Exists || fi.Length < 1_000_000) return false;
            using (var fs = File.OpenRead(path))
            {
                int h0 = fs.ReadByte(), h1 = fs.ReadByte();
                if (h0 != 'M' || h1 != 'Z') return false; // not a PE image
            }
            if (!string.IsNullOrEmpty(ExpectedSha256))
            {
                using var sha = System.Security.Cryptography.SHA256.Create();
                using var fs = File.OpenRead(path);
                // The hex digest is compared without regard to case.
                if (!string.Equals(Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant(), ExpectedSha256,
                        StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool TryLoad(string path)
    {
        // A failed load writes IntPtr.Zero back into _handle, which the resolver then hands out
        // for "mpv".
        if ((_handle = LoadLibraryW(path)) != IntPtr.Zero)
        {
            IsLoaded = true;
            return true;
        }
        return false;
    }
}
