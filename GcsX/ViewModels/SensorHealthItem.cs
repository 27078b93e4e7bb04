using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels;

/// <summary>
/// One sensor row of the sensor-health block: its enabled/healthy flags read
/// back from the autopilot plus a display-ready status. Bindings target this
/// object (SensorHealthItem.StatusText) rather than the window DataContext so
/// Avalonia compiled bindings keep working.
/// </summary>
public partial class SensorHealthItem : ObservableObject
{
    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private bool _isHealthy;
    [ObservableProperty] private string _statusText = "—";
    /// <summary>
    /// Grey stands for both "not yet reported" and "disabled", so an unknown row and a disabled one
    /// look alike in color.
    /// </summary>
    [ObservableProperty] private string _statusColor = "#8A8A94"; // grey while unknown

    public SensorHealthItem(uint bit, string label)
    {
        Bit = bit;
        Label = label;
    }

    public uint Bit { get; }
    public string Label { get; }

    /// <summary>
    /// Disabled takes precedence over the health flag: a disabled sensor shows as disabled even
    /// when reported unhealthy.
    /// </summary>
    public void Update(bool isEnabled, bool isHealthy)
    {
        IsEnabled = isEnabled;
        IsHealthy = isHealthy;
        string text;
        string color;
        if (!isEnabled)
        {
            text = "비활성"; // disabled
            color = "#8A8A94";
        }
        else if (!isHealthy)
        {
            text = "불량"; // failing
            color = "#F87171";
        }
        else
        {
            text = "정상"; // healthy
            color = "#4ADE80";
        }
        // Raise only the cells that actually changed.
        if (StatusText != text) StatusText = text;
        if (StatusColor != color) StatusColor = color;
    }
}
