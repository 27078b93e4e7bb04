/*
 * Checks EscCalibCardViewModel.StartRefusal, which returns null when ESC calibration may start and
 * a reason otherwise. Going by the comments, the arguments are link up, parameters loaded, armed,
 * PWM type code and unsaved edits.
 */
using GcsX.ViewModels;
using Xunit;

namespace GcsX.Tests;

public class EscCalibReadinessTests
{
    [Fact]
    public void Calibration_starts_only_disarmed_with_stored_pwm_settings()
    {
        // These are the allowed baseline cases: linked, parameters loaded, disarmed and no pending
        // edits, with PWM types 0 and 2.
        Assert.Null(EscCalibCardViewModel.StartRefusal(true, true, false, 0, false));
        Assert.Null(EscCalibCardViewModel.StartRefusal(true, true, false, 2, false)); // OneShot125

        Assert.NotNull(EscCalibCardViewModel.StartRefusal(false, true, false, 0, false)); // no link
        Assert.NotNull(EscCalibCardViewModel.StartRefusal(true, false, false, 0, false)); // parameters not in
        Assert.NotNull(EscCalibCardViewModel.StartRefusal(true, true, true, 0, false)); // armed
        // A DShot type needs no calibration, so it is refused.
        Assert.NotNull(EscCalibCardViewModel.StartRefusal(true, true, false, 6, false)); // DShot600 needs none
        Assert.NotNull(EscCalibCardViewModel.StartRefusal(true, true, false, 0, true)); // unsaved edits
    }
}
