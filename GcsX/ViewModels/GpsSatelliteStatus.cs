namespace GcsX.ViewModels;

/// <summary>One bar of the satellite signal chart.</summary>
public sealed class GpsSatelliteStatus
{
    public string Id { get; init; } = string.Empty;
    public double Snr { get; init; }
    public double BarHeight { get; init; }
    public string BarColor { get; init; } = string.Empty;
}
