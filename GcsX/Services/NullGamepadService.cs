namespace GcsX.Services;

/// <summary>No-op gamepad reader: always reports a disconnected controller.</summary>
public sealed class NullGamepadService : IGamepadService
{
    /// <summary>
    /// Both overloads ignore the slot and return the shared disconnected value.
    /// </summary>
    public GamepadState Poll() => GamepadState.Disconnected;
    public GamepadState Poll(int slot) => GamepadState.Disconnected;
}
