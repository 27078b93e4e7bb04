/*
 * Shared service enums for caches, FTP probing and fallback, link silence verdicts, metadata
 * vehicles, receiver presets, remote watch stops and update checks, plus RentBuffer.
 */
namespace GcsX.Services;

public enum CacheKind { MapTiles, Firmware, ParameterMetadata, NativeLibrary }

public enum FtpCapabilityHint { Unknown, Advertised, NotAdvertised }

public enum FtpFallbackReason { InitFailed, NoPackedParamFile, Nak, NoAnswer, NotAttempted, TransferFailed }

public enum FtpProbeOutcome { Ack, Nak, NoAnswer, InitFailed }

public enum LinkSilenceVerdict { Keep, DropStale, DropNeverAnswered }

public enum MetadataVehicle { Copter, Plane, Rover, Sub, AntennaTracker }

public enum ReceiverPresetKind { ElrsMavlink, Crsf }

public enum RemoteWatchStop { None, Timeout, RelayUnreachable }

/// <summary>
/// Because RentBuffer is a struct, copies share one Buffer array but each keeps its own Length.
/// </summary>
public struct RentBuffer
{
    public byte[] Buffer;
    public int Length;
}

public enum UpdateCheckStatus { UpToDate, UpdateAvailable, NotDeployed, Failed }
