using System;

namespace GcsX.Services;

/// <summary>
/// Live, editable settings; read Snapshot for sanitized values.
/// </summary>
public sealed class JoystickConfig
{
    public float Deadzone { get; set; } = 0.05f;
    public float Expo { get; set; } = 0.3f;
    /// <summary>Per-control (not per-axis) — each of Roll/Pitch/Throttle/Yaw picks whichever physical joystick axis should drive it plus its own independent reverse toggle.</summary>
    public RcChannelBinding Roll { get; set; } = new(JoystickAxis.RightX);
    /// <summary>
    /// Pitch defaults to reversed, unlike the other three controls.
    /// </summary>
    public RcChannelBinding Pitch { get; set; } = new(JoystickAxis.RightY, reverse: true);
    public RcChannelBinding Throttle { get; set; } = new(JoystickAxis.LeftY);
    public RcChannelBinding Yaw { get; set; } = new(JoystickAxis.LeftX);

    /// <summary>
    /// A sanitized, independent copy: a non-finite deadzone/expo falls back to 0.05/0.3, finite
    /// values are clamped to [0, 0.9] and [0, 1], and every binding is copied so later edits to
    /// this instance don't reach the snapshot.
    /// </summary>
    public JoystickConfig Snapshot() => new()
    {
        Deadzone = float.IsFinite(Deadzone) ? Math.Clamp(Deadzone, 0f, 0.9f) : 0.05f,
        Expo = float.IsFinite(Expo) ? Math.Clamp(Expo, 0f, 1f) : 0.3f,
        Roll = new RcChannelBinding(Roll.Axis, Roll.Reverse),
        Pitch = new RcChannelBinding(Pitch.Axis, Pitch.Reverse),
        Throttle = new RcChannelBinding(Throttle.Axis, Throttle.Reverse),
        Yaw = new RcChannelBinding(Yaw.Axis, Yaw.Reverse),
    };
}
