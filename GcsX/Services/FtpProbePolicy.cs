namespace GcsX.Services;

/// <summary>
/// Send-count budget for one MAVFTP capability probe: reset attempts, open rounds and sends per
/// open round.
/// </summary>
public readonly record struct FtpProbeBudget(
    int ResetAttempts,
    int OpenRounds,
    int OpenAttemptsPerRound)
{
    /// <summary>
    /// Delay between probe rounds, in ms.
    /// </summary>
    public const int InterRoundDelayMs = 300;

    /// <summary>
    /// Example for the 3/3/3 budget: each phase of 3 attempts is 500+1250+2000 = 3750; 3750 +
    /// 3*3750 + 2*(3750+300) = 23100 ms.
    /// </summary>
    public int WorstCaseMs
    {
        get
        {
            int reset = AttemptsMs(ResetAttempts);
            int openRound = AttemptsMs(OpenAttemptsPerRound);
            // Every open round after the first repeats a reset and waits the inter-round delay
            // first.
            return reset
                 + OpenRounds * openRound
                 + (System.Math.Max(0, OpenRounds - 1) * (reset + InterRoundDelayMs));
        }
    }

    /// <summary>
    /// Sums the rising per-attempt timeouts: 2 attempts give 500 + 1250 = 1750 ms.
    /// </summary>
    static int AttemptsMs(int attempts)
    {
        int ms = 0;
        for (int i = 0; i < attempts; i++)
            ms += FtpProbePolicy.AttemptTimeoutMs(i);
        return ms;
    }

    /// <summary>
    /// Worst case when the board reports an FTP worker init failure: the extra init-failure
    /// retries, each waiting <see cref="FtpProbePolicy.InitFailureRetryDelayMs"/>.
    /// </summary>
    public int WorstCaseWithInitRetriesMs =>
        WorstCaseMs + (FtpProbePolicy.InitFailureRetries * FtpProbePolicy.InitFailureRetryDelayMs);

    public string Describe() =>
        $"reset x{ResetAttempts}, open {OpenRounds} round(s) x{OpenAttemptsPerRound} send(s), " +
        $"worst case {WorstCaseMs} ms ({WorstCaseWithInitRetriesMs} ms if the board reports an " +
        $"FTP init failure)";
}

/// <summary>The verdict of one hint-aware probe, with its evidence.</summary>
public readonly record struct FtpProbeDecision(
    bool AttemptFtp,
    bool RememberUnsupported,
    string Reason);

/// <summary>
/// Pure decision core for the MAVFTP capability probe. No Avalonia types.
/// </summary>
public static class FtpProbePolicy
{
    /// <summary>
    /// Extra attempts after an init-failure answer; Decide quotes this count in its reason text.
    /// </summary>
    public const int InitFailureRetries = 4;
    public const int InitFailureRetryDelayMs = 2000;

    public const int BurstRetryAttempts = 30;
    public const int BurstRetryIntervalMs = 1000;
    public const int BurstGlobalSafetyMs = 120_000;

    /// <summary>Per-attempt wait: 0.5 s for the first attempt, 0.75 s longer for each one after.</summary>
    public static int AttemptTimeoutMs(int attemptIndex) =>
        500 + (attemptIndex * 750);

    /// <summary>
    /// Capability not yet known wins over the advertised flag, which is ignored in that case.
    /// </summary>
    public static FtpCapabilityHint HintFrom(bool capabilityKnown, bool ftpAdvertised) =>
        !capabilityKnown ? FtpCapabilityHint.Unknown
        : ftpAdvertised ? FtpCapabilityHint.Advertised
        : FtpCapabilityHint.NotAdvertised;

    /// <summary>
    /// Send-count budget. Under <see cref="FtpCapabilityHint.NotAdvertised"/> the probe is cut to
    /// one reset attempt and a single open round of two sends.
    /// </summary>
    public static FtpProbeBudget BudgetFor(FtpCapabilityHint hint) =>
        hint == FtpCapabilityHint.NotAdvertised
            ? new FtpProbeBudget(ResetAttempts: 1, OpenRounds: 1, OpenAttemptsPerRound: 2)
            : new FtpProbeBudget(ResetAttempts: 3, OpenRounds: 3, OpenAttemptsPerRound: 3);

    /// <summary>
    /// Outcome -&gt; operator-visible fallback reason for the fallback notice.
    /// <paramref name="nakError"/> is the MAVFTP NAK error byte and only matters for
    /// <see cref="FtpProbeOutcome.Nak"/>.
    /// </summary>
    public static FtpFallbackReason FallbackReasonFor(
        FtpProbeOutcome outcome, byte nakError = 0) => outcome switch
    {
        FtpProbeOutcome.InitFailed => FtpFallbackReason.InitFailed,
        // NAK error 7 (UnknownCommand) or 10 (FileNotFound) on an open: the board answered in time
        // but has no @PARAM/param.pck to offer.
        FtpProbeOutcome.Nak => nakError is NakUnknownCommand or NakFileNotFound
            ? FtpFallbackReason.NoPackedParamFile
            : FtpFallbackReason.Nak,
        FtpProbeOutcome.NoAnswer => FtpFallbackReason.NoAnswer,
        _ => FtpFallbackReason.TransferFailed,
    };

    // MAVFTP NAK error codes.
    const byte NakUnknownCommand = 7;
    /// <summary>
    /// Declared after FallbackReasonFor uses them; order of const declarations does not matter in
    /// C#.
    /// </summary>
    const byte NakFileNotFound = 10;

    /// <summary>
    /// Interpret one OpenFileRO probe result.
    ///
    /// Remembering unsupported is reserved for a definitive NAK (UnknownCommand/FileNotFound) or
    /// silence from a board that does not advertise FTP. The INIT NAK is reported but never
    /// remembered.
    /// </summary>
    public static FtpProbeDecision Decide(
        FtpCapabilityHint hint, FtpProbeOutcome outcome, byte nakError = 0)
    {
        string hintText = hint switch
        {
            FtpCapabilityHint.Advertised => "board advertises FTP",
            FtpCapabilityHint.NotAdvertised => "board does not advertise FTP",
            _ => "FTP capability unknown",
        };

        switch (outcome)
        {
            case FtpProbeOutcome.Ack:
                return new FtpProbeDecision(
                    AttemptFtp: true,
                    RememberUnsupported: false,
                    $"OpenFileRO on @PARAM/param.pck ACKed ({hintText})");

            case FtpProbeOutcome.Nak:
                // Only these two codes mean the file is absent; any other NAK counts as transient
                // and is not remembered.
                bool packedFileAbsent =
                    nakError == NakUnknownCommand || nakError == NakFileNotFound;   // 7 / 10
                return new FtpProbeDecision(
                    AttemptFtp: false,
                    RememberUnsupported: packedFileAbsent,
                    $"OpenFileRO on @PARAM/param.pck NAKed with error {nakError}" +
                    (packedFileAbsent ? " (no packed-parameter file on this board)" : " (transient)") +
                    $" ({hintText})");

            case FtpProbeOutcome.InitFailed:
                return new FtpProbeDecision(
                    AttemptFtp: false,
                    RememberUnsupported: false,
                    "OpenFileRO on @PARAM/param.pck was answered with 'failed to initialize " +
                    $"MAVFTP' after {InitFailureRetries} extra attempts — the autopilot could " +
                    "not start its FTP worker thread; it will retry on the next FTP frame, so " +
                    $"this is not remembered ({hintText})");

            default: // NoAnswer, in every hint
                // Silence is only taken as proof when the board also does not advertise FTP;
                // otherwise it may just be link loss.
                bool silentProvenNothing = hint == FtpCapabilityHint.NotAdvertised;
                return new FtpProbeDecision(
                    AttemptFtp: false,
                    RememberUnsupported: silentProvenNothing,
                    $"OpenFileRO on @PARAM/param.pck went unanswered within the probe budget " +
                    $"({hintText})");
        }
    }
}
