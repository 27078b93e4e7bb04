/*
 * An immutable snapshot of one gamepad poll, built with init-only setters.
 */
namespace GcsX.Services;

/// <summary>One polled snapshot of a gamepad's sticks, triggers and buttons.</summary>
public readonly struct GamepadState
{
    public bool Connected { get; init; }
    public float LeftStickX { get; init; }
    public float LeftStickY { get; init; }
    public float RightStickX { get; init; }
    public float RightStickY { get; init; }
    public float LeftTrigger { get; init; }
    public float RightTrigger { get; init; }
    public GamepadButtons Buttons { get; init; }
    public int Slot { get; init; }

    /// <summary>
    /// All bits of b must be set, so a combined mask is true only when every button in it is held.
    /// </summary>
    public bool IsPressed(GamepadButtons b) => (Buttons & b) == b;

    /// <summary>
    /// Slot -1 marks no controller; every axis and trigger stays at its zero default.
    /// </summary>
    public static readonly GamepadState Disconnected = new() { Connected = false, Slot = -1 };
}
