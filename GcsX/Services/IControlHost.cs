using System.Text.Json.Nodes;
using GcsX.Utils;

namespace GcsX.Services;

/// <summary>
/// What a control channel may run, behind one interface.
/// </summary>
public interface IControlHost
{
    // Reads.
    Task<JsonObject> GetStatusAsync();
    /// <summary>
    /// Returns the latest telemetry as a JSON object, so any channel can serialize it without
    /// depending on the view models.
    /// </summary>
    Task<JsonObject> GetTelemetryAsync();

    /// <summary>Null per name when the frame for it has not arrived yet.</summary>
    Task<Dictionary<string, float?>> GetParamsAsync(IReadOnlyList<string> names);
    /// <summary>Every cached parameter whose name starts with <paramref name="prefix"/>.</summary>
    Task<Dictionary<string, float>> ListParamsAsync(string prefix);
    Task<string> CaptureScreenshotAsync();
    Task<JsonArray> GetMessagesAsync(int count);

    // Writes and commands.
    Task ConnectAsync();
    Task DisconnectAsync();
    Task NavigateAsync(string view, string section);
    Task SetConnectionAsync(ControlConnectionSettings settings);

    /// <summary>Raises the one-shot remote-vehicle-commands dialog when the current preference is
    /// unset.</summary>
    Task EnsureVehicleCommandsAllowedAsync();

    /// <summary>A yes/no dialog; false when declined.</summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmLabel);

    /// <summary>
    /// Returns a map keyed by parameter name for the values written, which a caller can compare
    /// with the requested ones.
    /// </summary>
    Task<Dictionary<string, float>> WriteParamsAsync(IReadOnlyDictionary<string, float> values);
    Task RebootAsync();
    /// <summary>Normalized name for a mode typed in any case or spacing, or null when unknown
    /// for the current vehicle.</summary>
    Task<string?> ResolveFlightModeAsync(string mode);
    Task SetFlightModeAsync(string mode);
    /// <summary>
    /// Returns a result string for the calibration of the given kind.
    /// </summary>
    Task<string> CalibrateAsync(string kind);
}
