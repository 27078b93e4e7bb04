using System;

namespace GcsX.Services;

/// <summary>Gamepad buttons as bit flags, with the XInput bit values.</summary>
[Flags]
public enum GamepadButtons
{
    None = 0,
    Start = 0x0010,
    Back = 0x0020,
}
