/*
 * Result kinds for an FTP send and choices for latching a command target.
 */
namespace GcsX.Services;

public partial class MavLinkService
{
    private enum FtpSendOutcome
    {
        Answered,
        TimedOut,
        InitFailed,
        NotSent,
    }

    public enum TargetLatchDecision
    {
        Keep,
        Latch,
        CorrectComponent,
    }
}
