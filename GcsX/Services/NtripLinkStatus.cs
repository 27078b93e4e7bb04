namespace GcsX.Services;

/// <summary>Immutable telemetry snapshot of the NTRIP↔FC link.</summary>
public readonly record struct NtripLinkStatus(
    long InjectedBytes,
    long InjectedFrames,
    long DroppedBytes,
    long DroppedFrames,
    long OversizeFrames,
    long FilteredFrames,
    double SecondsSinceData,
    bool InjectFailing,
    bool WaitingForFix,
    bool VrsMountpoint);
