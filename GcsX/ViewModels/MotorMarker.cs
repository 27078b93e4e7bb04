/*
 * Describes one motor marker for a canvas view: fixed position, label, size, fill and arm
 * endpoints, plus observable Rotation and IsSpinning values from which the spin-direction flags
 * are derived.
 */
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels;

public partial class MotorMarker : ObservableObject
{
    public double LeftCanvas { get; init; }
    public double TopCanvas { get; init; }
    public string Number { get; init; } = "";
    public double Size { get; init; } = 26;
    public IBrush FillBrush { get; init; } = Brushes.Gray;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSpinningCW), nameof(IsSpinningCCW))]
    private bool _isSpinning;

    public Point ArmStart { get; init; }
    public Point ArmEnd { get; init; }

    /// <summary>
    /// Exact, case-sensitive comparison, so a value such as "cw" makes both IsCW and IsCCW false.
    /// </summary>
    public bool IsCW => Rotation == "CW";
    public bool IsCCW => Rotation == "CCW";

    [ObservableProperty] private string _rotation = "CCW";

    public bool IsSpinningCW => IsSpinning && IsCW;
    public bool IsSpinningCCW => IsSpinning && IsCCW;

}
