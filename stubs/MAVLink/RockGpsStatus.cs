// Stand-in for the MAVLink library the program was written against: the two messages of a vendor
// dialect (ids 11045 and 11046) that the program reads. Their wire definition is not among the
// MAVLink definitions this stand-in is built from, so their CRC extra is unknown and frames with
// those ids are not read; the structs exist for the program's type tests.

namespace MAVLink;

#nullable disable

public struct mavlink_rock_gps1_status_t
{
    public byte satellites_visible;
    public byte[] satellite_prn;
    public byte[] satellite_snr;
}

public struct mavlink_rock_gps2_status_t
{
    public byte satellites_visible;
    public byte[] satellite_prn;
    public byte[] satellite_snr;
}
