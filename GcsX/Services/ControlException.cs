namespace GcsX.Services;

/// <summary>
/// 컨트롤 채널 예외 — 메시지는 사용자에게 그대로 보여 준다.
/// </summary>
public sealed class ControlException : Exception
{
    /// <summary>
    /// The message is shown to the user as is, so it should be written for the user rather than
    /// holding internal detail.
    /// </summary>
    public ControlException(string message) : base(message)
    {
    }
}
