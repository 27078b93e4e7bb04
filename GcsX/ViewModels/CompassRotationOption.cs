namespace GcsX.ViewModels;

/// <summary>One ArduPilot ROTATION value for the compass orientation selector.</summary>
public sealed class CompassRotationOption
{
    public string Name { get; init; } = string.Empty;
    public int Value { get; init; }

    public override string ToString() => Name;
}
