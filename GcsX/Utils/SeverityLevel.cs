namespace GcsX.Utils;

/// <summary>MAV_SEVERITY values for messages the ground station logs itself.</summary>
public static class SeverityLevel
{
    public const byte Error = 3;
    public const byte Info = 6;
}
