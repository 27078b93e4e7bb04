/*
 * Holds window position, size and state, main-view column widths and view mode, map view and
 * rendering options, and data-grid column widths as mutable properties. Every property except
 * IsFlightView and DataGridColumnWidths gets an explicit default, so a new instance starts with
 * usable values.
 */
namespace GcsX.Settings;

/// <summary>
/// Application settings.
/// </summary>
public class AppSettings
{
    // ── Window ──
    public double WindowX { get; set; } = -1;
    public double WindowY { get; set; } = -1;
    public double WindowWidth { get; set; } = 1050;
    public double WindowHeight { get; set; } = 600;
    /// <summary>
    /// The window state is kept as a string rather than an enum, and starts as "Normal".
    /// </summary>
    public string WindowState { get; set; } = "Normal";

    // ── Main view ──
    public double Column0Width { get; set; } = 280;
    public double Column2Width { get; set; } = 320;
    public double Column6Width { get; set; } = 320;
    public bool IsFlightView { get; set; }

    // ── Map ──
    public double MapCenterX { get; set; } = 14135490;
    public double MapCenterY { get; set; } = 4518375;
    public double MapResolution { get; set; } = -1;
    public string MapLayer { get; set; } = "Street";
    public string MapProvider { get; set; } = "Google";
    public int MapFpsLimit { get; set; } = 10;
    public bool ShowMapDebugInfo { get; set; } = false;

    // ── DataGrid columns ──
    public double[]? DataGridColumnWidths { get; set; }
}
