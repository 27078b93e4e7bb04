using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.Models;

/// <summary>
/// One normalised magnetometer sample for the compass calibration view. The coordinates are
/// updated in place, so the point raises change notifications.
/// </summary>
public partial class CompassPoint : ObservableObject
{
    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private double _z;
}
