/*
 * Polls a GamepadState, either with no arguments or for a given slot.
 */
namespace GcsX.Services;

public interface IGamepadService
{
    GamepadState Poll();
    GamepadState Poll(int slot);
}
