using System;
using System.IO;
using System.Text.Json;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// Reads and writes settings/app_config.json. Writers go through Update, which reads, changes and
/// replaces the file under one lock, writing a temporary file first and renaming it over the old
/// one, so a crash mid-write never leaves a half-written config.
/// </summary>
public static class AppConfigStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The per-user settings folder (created on first use).</summary>
    public static string SettingsDirectory
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GcsX", "settings");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string ConfigPath => Path.Combine(SettingsDirectory, "app_config.json");

    /// <summary>The saved config, or defaults when the file is missing or unreadable.</summary>
    public static AppConfig ReadOrDefault()
    {
        TryRead(ConfigPath, out var config, out _);
        return config ?? new AppConfig();
    }

    /// <summary>
    /// True with a config when the file was read. False with a fault when reading or parsing
    /// failed; false without a fault when the file is missing or holds JSON null.
    /// </summary>
    public static bool TryRead(string path, out AppConfig? config, out Exception? fault)
    {
        config = null;
        fault = null;
        try
        {
            string json;
            lock (Gate)
            {
                if (!File.Exists(path)) return false;
                json = File.ReadAllText(path);
            }
            config = JsonSerializer.Deserialize<AppConfig>(json, JsonOptions);
            return config != null;
        }
        catch (Exception ex)
        {
            fault = ex;
            return false;
        }
    }

    public static bool Update(Action<AppConfig> change) => Update(ConfigPath, change, _ => { });

    /// <summary>
    /// Applies change to the stored config and writes it back. An existing file that cannot be
    /// read is never overwritten: onUnreadable gets the fault and false is returned. False is also
    /// returned when the write fails, so the caller can try again later.
    /// </summary>
    public static bool Update(string path, Action<AppConfig> change, Action<Exception> onUnreadable)
    {
        lock (Gate)
        {
            if (!TryRead(path, out var config, out var fault) && fault != null)
            {
                onUnreadable(fault);
                return false;
            }
            config ??= new AppConfig();
            string tempPath = path + ".tmp";
            try
            {
                change(config);
                File.WriteAllText(tempPath, JsonSerializer.Serialize(config, JsonOptions));
                File.Move(tempPath, path, overwrite: true);
                return true;
            }
            catch (Exception)
            {
                try { File.Delete(tempPath); } catch { }
                return false;
            }
        }
    }
}
