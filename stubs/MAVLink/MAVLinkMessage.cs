// Stand-in for the MAVLink library the program was written against: one MAVLink frame (v1 or v2)
// with its header fields and its payload decoded into the message struct of its id.

namespace MAVLink;

public class MAVLinkMessage
{
    /// <summary>Decodes a whole frame, e.g. one made by <see cref="MavlinkParse.GenerateMAVLinkPacket20"/>.</summary>
    public MAVLinkMessage(byte[] packet) : this(packet, DateTime.Now)
    {
    }

    internal MAVLinkMessage(byte[] frame, DateTime rxtime)
    {
        buffer = frame;
        this.rxtime = rxtime;
        payloadlength = frame[1];
        int header;
        if (frame[0] == MavlinkParse.Stx2)
        {
            header = MavlinkParse.Header2;
            sysid = frame[5];
            compid = frame[6];
            msgid = (uint)(frame[7] | frame[8] << 8 | frame[9] << 16);
        }
        else
        {
            header = MavlinkParse.Header1;
            sysid = frame[3];
            compid = frame[4];
            msgid = frame[5];
        }

        var info = Messages.Find(msgid);
        if (info?.Decode != null)
        {
            // A v2 payload arrives without its trailing zeros: it is zero-filled to full length.
            var payload = new byte[Math.Max(info.MaxLength, payloadlength)];
            Array.Copy(frame, header, payload, 0, payloadlength);
            data = info.Decode(payload);
        }
    }

    /// <summary>The whole frame as received, from the start byte to the CRC (and signature).</summary>
    public byte[] buffer { get; }
    public int Length => buffer.Length;

    public uint msgid { get; }
    public byte sysid { get; }
    public byte compid { get; }
    public byte payloadlength { get; }
    public DateTime rxtime { get; }

#nullable disable
    /// <summary>The boxed message struct, or null for an id without one.</summary>
    public object data { get; }
#nullable restore

    /// <summary>The message name; throws KeyNotFoundException for an id the definitions lack.</summary>
    public string msgtypename =>
        Messages.Find(msgid)?.Name ?? throw new KeyNotFoundException($"Unknown MAVLink message id {msgid}.");
}
