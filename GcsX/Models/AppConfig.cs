using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GcsX.Models;

/// <summary>
/// The application settings saved as settings/app_config.json (read and written through
/// AppConfigStore). A missing key keeps the default below; nullable text means "not set", and
/// the loader then applies its own default.
/// </summary>
public class AppConfig
{
    // Connection
    public string SelectedConnectionType { get; set; } = "Serial (COM)";
    public string? SelectedPort { get; set; }
    public int SelectedBaudRate { get; set; } = 115200;
    public string? TcpHost { get; set; } = "127.0.0.1";
    public int TcpPort { get; set; } = 5762;
    public string? UdpHost { get; set; } = "127.0.0.1";
    public int UdpPort { get; set; } = 14550;
    public List<string>? RecentTcpConnections { get; set; }
    public List<string>? RecentUdpConnections { get; set; }
    public bool UseMavLinkFtp { get; set; } = true;
    public bool EnableControlPipe { get; set; }
    public string? RelayGcsToken { get; set; }
    public string? RelayBaseUrl { get; set; }
    public string? RelayDeviceCode { get; set; }

    // NTRIP
    public string? NtripHost { get; set; }
    public int NtripPort { get; set; }
    public string? NtripUsername { get; set; }
    public string? NtripPassword { get; set; }
    public string? NtripMountpoint { get; set; }
    public bool NtripUseTls { get; set; }
    public string? NtripRtcmFilter { get; set; }
    public bool NtripForwardEnabled { get; set; }
    public string? NtripForwardHost { get; set; }
    public int NtripForwardPort { get; set; }
    public bool NtripUdpInputEnabled { get; set; }
    public int NtripUdpInputPort { get; set; }
    public string? NtripUdpInputAllowedSource { get; set; }
    public List<string>? NtripAvailableMountpoints { get; set; }

    // General UI
    public string? SearchText { get; set; }
    public string? GridSearchText { get; set; }
    public string? SelectedGridFilter { get; set; }
    public string? LastDirectory { get; set; }
    public string? LogDownloadDirectory { get; set; }
    public bool IsKorean { get; set; }
    public bool IsLightTheme { get; set; }
    public string? UpdateSpeed { get; set; }
    public string? WriteAllHotkey { get; set; }
    public string? RebootHotkey { get; set; }
    public string? SearchHotkey { get; set; }
    public string? OpenFileHotkey { get; set; }
    public string? ResetDefaultsHotkey { get; set; }
    public List<string>? StatusItemOrder { get; set; }
    public List<string>? HiddenStatusItems { get; set; }
    public double MavLinkFontSize { get; set; }
    public double StatusBarFontSize { get; set; }
    public string? What3WordsApiKey { get; set; }
    public string VWorldApiKey { get; set; } = string.Empty;
    public List<FavoriteLocation> Favorites { get; set; } = new();

    // AI assistant
    public string? AiProvider { get; set; }
    public string? AisServerMode { get; set; }
    public string? ApiKey { get; set; }
    public string? GroqApiKey { get; set; }
    public string? GcpModelId { get; set; }
    public string? GroqModelId { get; set; }
    public string? ThinkingLevel { get; set; }
    public double ChatFontSize { get; set; }
    public string? OAuthClientId { get; set; }
    public string? OAuthRefreshToken { get; set; }
    public string? OpenRouterApiKey { get; set; }
    public string? OpenRouterModelId { get; set; }
    public bool UseDefaultOpenRouter { get; set; } = true;
    public bool IsAiPanelExpanded { get; set; }

    // Layout
    public bool IsLeftPanelPinned { get; set; } = true;
    public bool IsWorkspaceExpanded { get; set; }
    public string? CurrentSetupSection { get; set; }
    public bool IsSetupExpanded { get; set; } = true;
    public bool IsConfigExpanded { get; set; } = true;
    public bool IsSetupView { get; set; }
    public bool IsPlanView { get; set; }
    public bool IsFlightView { get; set; }
    public double PlanMapSplitRatio { get; set; }
    public double PlanElevationProfileHeight { get; set; }
    public double WorkspaceSidebarWidth { get; set; }
    public double ParameterTreeColumnWidth { get; set; }
    public List<double>? PlanGridColumnWidths { get; set; }
    public List<double>? HardwareIdGridColumnWidths { get; set; }
    public bool KeepHudAspectRatio { get; set; } = true;
    public double MouseWheelSensitivity { get; set; }
    public double FlightStatusPanelHeight { get; set; }
    public double HudPanelHeight { get; set; }
    public double LocationDetailsPanelHeight { get; set; }
    public bool LocationDetailsPanelCollapsed { get; set; }
    public List<string>? FlightPanelOrder { get; set; }
    public double LogFlightStripHeight { get; set; }
    public double LogFlightMessageWidth { get; set; }
    public string? LastSelectedParameterPath { get; set; }

    // Video
    public List<string>? RtspUrls { get; set; }
    public string? LastRtspUrl { get; set; }
    public bool UseZeroCopyHwdec { get; set; }
    public double RtspVideoBandHeight { get; set; }
    /// <summary>Null (never saved) means one default session; an empty list means none.</summary>
    public List<RtspSessionConfig>? RtspSessions { get; set; }

    // Log windows. A negative position means "not saved".
    public double LogAnalysisWidth { get; set; }
    public double LogAnalysisHeight { get; set; }
    /// <summary>
    /// -1 means "not saved" here, so 0 stays a real screen position.
    /// </summary>
    public double LogAnalysisX { get; set; } = -1;
    public double LogAnalysisY { get; set; } = -1;
    public string? LogAnalysisWindowState { get; set; }
    public double LogAnalysisColumnWidth { get; set; }
    public double LogAnalysisRowHeight0 { get; set; }
    public double LogAnalysisRowHeight2 { get; set; }
    public string LogAnalysisSaveDirectory { get; set; } = string.Empty;
    public double LogDownloaderWidth { get; set; }
    public double LogDownloaderHeight { get; set; }
    public double LogDownloaderX { get; set; } = -1;
    public double LogDownloaderY { get; set; } = -1;
    public string? LogDownloaderWindowState { get; set; }
    public double LogParametersWidth { get; set; }
    public double LogParametersHeight { get; set; }
    public double LogParametersX { get; set; } = -1;
    public double LogParametersY { get; set; } = -1;
    public string? LogParametersWindowState { get; set; }
    public double LogParametersColumnWidth { get; set; }

    /// <summary>
    /// This prefix is the only thing that tells Protect and Unprotect whether a value is already
    /// encrypted. A value without it is treated as plain text in both directions.
    /// </summary>
    private const string ProtectedPrefix = "enc:";

    /// <summary>
    /// Encrypts every key, token and password before the config is written. Values that are
    /// already encrypted are left alone, so calling it twice is harmless.
    /// </summary>
    public void ProtectSecrets() => MapSecrets(Protect);

    /// <summary>
    /// Decrypts the secrets after a read. Plain values (older files) pass through unchanged; a
    /// value that cannot be decrypted (lost key) becomes empty and must be entered again.
    /// </summary>
    public void UnprotectSecrets() => MapSecrets(Unprotect);

    /// <summary>
    /// This is the full list of secrets. A key, token or password property that is not mapped here
    /// is written to disk in plain text.
    /// </summary>
    private void MapSecrets(Func<string?, string?> map)
    {
        RelayGcsToken = map(RelayGcsToken);
        NtripPassword = map(NtripPassword);
        What3WordsApiKey = map(What3WordsApiKey);
        // VWorldApiKey is the only non-nullable secret, so a null result from the map is turned
        // back into an empty string.
        VWorldApiKey = map(VWorldApiKey) ?? string.Empty;
        ApiKey = map(ApiKey);
        GroqApiKey = map(GroqApiKey);
        OAuthRefreshToken = map(OAuthRefreshToken);
        OpenRouterApiKey = map(OpenRouterApiKey);
    }

    // AES-GCM with a per-user random key kept beside the config (settings/secret.key), so a
    // copied app_config.json alone does not reveal the secrets. Stored as enc:base64(nonce|tag|data).
    private static readonly Lazy<byte[]> SecretKey = new(LoadOrCreateKey);

    /// <summary>
    /// This runs once per process, on the first Protect or Unprotect, because it is wrapped in a
    /// Lazy. Lazy also keeps an I/O exception thrown here and rethrows it on every later use. A
    /// file that is not exactly 32 bytes (AES-256) is overwritten with a new key. Every value
    /// encrypted under the old key then decrypts to empty.
    /// </summary>
    private static byte[] LoadOrCreateKey()
    {
        string path = Path.Combine(Services.AppConfigStore.SettingsDirectory, "secret.key");
        if (File.Exists(path))
        {
            var existing = File.ReadAllBytes(path);
            if (existing.Length == 32) return existing;
        }
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        return key;
    }

    private static string? Protect(string? value)
    {
        // Null and empty stay as they are, so "not set" survives a save. Skipping prefixed values
        // keeps a second call from encrypting twice.
        if (string.IsNullOrEmpty(value) || value.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            return value;
        var plain = Encoding.UTF8.GetBytes(value);
        // Layout is a 12-byte nonce, then a 16-byte tag, then ciphertext the same length as the
        // UTF-8 text. For "abc" that is 3 bytes, a 31-byte blob, 44 base64 chars, and 48 chars
        // with the prefix.
        var blob = new byte[12 + 16 + plain.Length];
        var nonce = blob.AsSpan(0, 12);
        // A fresh nonce is used on every call, because GCM must never reuse a nonce under one key.
        // The same secret therefore gives different text on each save.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(SecretKey.Value, 16);
        aes.Encrypt(nonce, plain, blob.AsSpan(28), blob.AsSpan(12, 16));
        return ProtectedPrefix + Convert.ToBase64String(blob);
    }

    private static string? Unprotect(string? value)
    {
        if (string.IsNullOrEmpty(value) || !value.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            return value;
        try
        {
            var blob = Convert.FromBase64String(value.Substring(ProtectedPrefix.Length));
            // A blob shorter than 28 bytes makes this length negative. The array allocation then
            // throws, and the catch turns the value into empty.
            var plain = new byte[blob.Length - 28];
            using var aes = new AesGcm(SecretKey.Value, 16);
            // A wrong key or an altered blob fails the tag check here and throws, so partial
            // plaintext is never returned.
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception)
        {
            // Protect passes an empty value through unchanged. The next save therefore replaces
            // the undecryptable blob with an empty value.
            return string.Empty;
        }
    }
}

/// <summary>One RTSP video session as saved in AppConfig.RtspSessions.</summary>
public class RtspSessionConfig
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? SelectedUrl { get; set; }
    public bool IsPlaying { get; set; }
    public bool IsUndocked { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}
