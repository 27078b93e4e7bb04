namespace HanumanInstitute.LibMpv.Avalonia;

/// <summary>
/// Selects how the player control draws video; Auto leaves the choice to the current platform.
/// </summary>
public enum VideoRenderer
{
    /// <summary>
    /// Automatically select the best renderer based on the current platform.
    /// </summary>
    Auto,

    /// <summary>
    /// Software renderer.
    /// </summary>
    Software,

    /// <summary>
    /// OpenGL renderer.
    /// </summary>
    OpenGl,

    /// <summary>
    /// Native window renderer.
    /// </summary>
    Native
}
