namespace GcsX.Services;

/// <summary>
/// Mutable so settings can change in place; JoystickConfig.Snapshot copies it to detach.
/// </summary>
public sealed class RcChannelBinding
{
    public RcChannelBinding(JoystickAxis axis, bool reverse = false)
    {
        Axis = axis;
        Reverse = reverse;
    }

    public JoystickAxis Axis { get; set; }
    /// <summary>
    /// Per-CHANNEL reverse, applied to this channel's own chosen Axis.
    /// </summary>
    public bool Reverse { get; set; }
}
