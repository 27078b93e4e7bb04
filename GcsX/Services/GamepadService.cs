/*
 * Defines the selectable joystick axes, with None first, and three constant timing thresholds for
 * the NTRIP link.
 */
namespace GcsX.Services;

public enum JoystickAxis { None, LeftX, LeftY, RightX, RightY, LeftTrigger, RightTrigger }

public static class NtripLinkPolicy
{
    public const double NoDataSeconds = 5;
    public const double StalledSeconds = 30;
    public const double InjectFailSeconds = 2;
}
