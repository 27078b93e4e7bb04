/*
 * Keeps one local copy of a model file in the user's application data folder and downloads it on
 * demand. The source URL can be overridden by a text file in the same folder. EnsureAsync checks
 * IsCached, streams the body into a ".tmp" file with optional progress, and moves it into place
 * only when it is not empty. DeleteCached removes the model, any partial download and mascot.json,
 * so the next EnsureAsync downloads again. Each step writes a line to a log file in the same
 * folder, and failures are caught and logged instead of thrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace GcsX.Services;

/// <summary>
/// Downloads the 3D mascot model once per user and keeps a local copy.
/// </summary>
public static class MascotModelProvider
{
    public const string DefaultUrl = "https://downloads.example/gcsx/3ds/model.glb";

    /// <summary>Local cache: %AppData%/GcsX/settings/model.glb</summary>
    public static string ModelPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "GcsX", "settings", "model.glb");

    /// <summary>
    /// Returns the default when the override file is missing, empty, whitespace-only or unreadable.
    /// </summary>
    private static string ResolveUrl()
    {
        try
        {
            var u = Path.Combine(
                Path.GetDirectoryName(ModelPath)!, "mascot_model_url.txt");
            if (File.Exists(u))
            {
                // The whole file is trimmed and used as the URL, so a trailing newline does no
                // harm.
                var v = File.ReadAllText(u).Trim();
                if (!string.IsNullOrEmpty(v)) return v;
            }
        }
        catch (Exception ex) { Log("url override unreadable, using default: " + ex.Message); }
        return DefaultUrl;
    }

    private static string LogPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "GcsX", "settings", "mascot_download.log");

    /// <summary>Append a diagnostic line to %AppData%/GcsX/settings/mascot_download.log.</summary>
    public static void Log(string msg)
    {
        try
        {
            var p = LogPath;
            // The folder is created before appending, so logging works even before anything has
            // been downloaded.
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
        }
        catch { /* logging must never break the app */ }
    }

    /// <summary>Delete the cached model (and mascot.json) so the next launch re-downloads.</summary>
    public static bool DeleteCached()
    {
        var removedGlb = false;
        try
        {
            var dir = Path.GetDirectoryName(ModelPath)!;
            var candidates = new[] {
                ModelPath,                  // model.glb
                ModelPath + ".tmp",         // partial download, if any
                Path.Combine(dir, "mascot.json"),
            };
            foreach (var f in candidates)
            {
                // The flag becomes true when any of the three files is deleted, not only the model
                // itself.
                if (File.Exists(f)) { File.Delete(f); removedGlb = true; Log("deleted " + f); }
            }
        }
        catch (Exception ex) { Log("delete failed: " + ex.Message); }
        return removedGlb;
    }

    /// <summary>True if we already have a non-empty cached model.</summary>
    public static bool IsCached()
    {
        // A zero-length file counts as not cached, so an empty leftover leads to a new download.
        try { return File.Exists(ModelPath) && new FileInfo(ModelPath).Length > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Ensure the model is cached locally. No-op if already present.
    /// Reports download progress (0..1) if <paramref name="progress"/> supplied.
    /// </summary>
    public static async Task EnsureAsync(IProgress<double>? progress = null)
    {
        var path = ModelPath;
        try
        {
            if (IsCached())
            {
                Log($"skip: already cached ({new FileInfo(path).Length} bytes) at {path}");
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var url = ResolveUrl();
            var tmp = path + ".tmp";
            Log("download start: " + url);

            // A separate client with a five-minute timeout is used and disposed once the download
            // ends.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // ResponseHeadersRead returns once headers arrive, letting the body be copied in
            // chunks without buffering it all.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            Log($"http status: {(int)resp.StatusCode} {resp.StatusCode}");
            resp.EnsureSuccessStatusCode();
            // Falls back to -1 when the server sends no length; progress is then never reported.
            var total = resp.Content.Headers.ContentLength ?? -1L;

            await using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (var dst = File.Create(tmp))
            {
                var buf = new byte[81920];
                long read = 0; int n;
                while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length)).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
                    read += n;
                    // For example, 40,960 bytes read of 163,840 reports 0.25.
                    if (total > 0) progress?.Report((double)read / total);
                }
            }

            var size = new FileInfo(tmp).Length;
            if (size == 0) { File.Delete(tmp); Log("download failed: 0 bytes"); return; }
            // The old file is deleted first because File.Move with two arguments throws when the
            // target exists.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            Log($"download done: {size} bytes -> {path}");
        }
        catch (Exception ex)
        {
            // Callers cannot see a failure from the return value; IsCached afterwards shows
            // whether a model is present.
            Log("download EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
