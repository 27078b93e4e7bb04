namespace GcsX.Models
{
    /// <summary>
    /// One row of the relay's device list.
    /// </summary>
    public sealed record RelayDeviceStatus
    {
        public required string Id { get; init; }

        public int GcsPort { get; init; }

        public string? Alias { get; init; }

        /// <summary>
        /// Either signal counts: "live" here or true in ControlConnected makes ControlLive true,
        /// and both null gives false.
        /// </summary>
        public string? ControlState { get; init; }

        public bool? ControlConnected { get; init; }

        /// <summary>
        /// Null when the relay sent no firmware block for this device.
        /// </summary>
        public RelayFirmwareStatus? Firmware { get; init; }

        /// <summary>Is this copy's TCP pair actually established right now?</summary>
        public bool ControlLive =>
            ControlState == "live" || ControlConnected == true;
    }
}
