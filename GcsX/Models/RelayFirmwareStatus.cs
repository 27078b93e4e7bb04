namespace GcsX.Models
{
    /// <summary>
    /// The relay's answer to a firmware status query for one device.
    /// Every member is optional on the wire.
    /// </summary>
    public sealed record RelayFirmwareStatus
    {
        /// <summary>
        /// Compared against "done", "failed", "delivered" and "flashing" below; any other or null
        /// value makes all three flags false.
        /// </summary>
        public string? State { get; init; }

        public string? TransferId { get; init; }

        public string? Name { get; init; }
        public long? Size { get; init; }
        public string? Crc32 { get; init; }
        public DateTimeOffset? StagedUtc { get; init; }
        public DateTimeOffset? ExpiresUtc { get; init; }

        public long? BytesSent { get; init; }

        /// <summary>
        /// Independent of State; only "verify_failed" is tested, so IsAwaitingHumanRetry can be
        /// true whatever State says.
        /// </summary>
        public string? Phase { get; init; }

        /// <summary>Human-readable detail for the current phase.</summary>
        public string? Detail { get; init; }

        /// <summary>
        /// Written, Total and Progress are all nullable and not tied together here; a reader must
        /// not assume one implies the others.
        /// </summary>
        public long? Written { get; init; }
        public long? Total { get; init; }
        public double? Progress { get; init; }

        public string? Reason { get; init; }

        public string? Error { get; init; }

        public DateTimeOffset? UpdatedUtc { get; init; }

        /// <summary>True once nobody is still going to move: <c>done</c> or <c>failed</c>.</summary>
        public bool IsTerminal => State is "done" or "failed";

        /// <summary>True when the phone reports that verification failed.</summary>
        public bool IsAwaitingHumanRetry => Phase == "verify_failed";

        /// <summary>True once the phone, not the relay, is doing the work.</summary>
        public bool IsPhoneOwned => State is "delivered" or "flashing";
    }
}
