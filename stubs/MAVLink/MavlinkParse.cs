// Stand-in for the MAVLink library the program was written against: MAVLink v1/v2 framing with the
// X.25 CRC (CRC-16/MCRF4XX) and each message's CRC extra, reading frames from a link or from a
// telemetry log (.tlog: 8-byte big-endian microseconds since the Unix epoch before each frame).
using System.Buffers.Binary;

namespace MAVLink;

public class MavlinkParse
{
    internal const byte Stx1 = 0xFE;
    internal const byte Stx2 = 0xFD;
    internal const int Header1 = 6;
    internal const int Header2 = 10;
    private const int SignatureLength = 13;
    private const byte IncompatSigned = 0x01;
    private const int MaxFrame = Header2 + 255 + 2 + SignatureLength;

    private readonly bool _useMavlink2;
    private readonly byte[] _rx = new byte[4096];
    private int _rxStart;
    private int _rxEnd;

    /// <param name="useMavlink2">Frame generated packets as MAVLink 2 (else MAVLink 1). Reading accepts both.</param>
    public MavlinkParse(bool useMavlink2 = false)
    {
        _useMavlink2 = useMavlink2;
    }

    /// <summary>
    /// Frames one message. The payload is a message struct or an already serialised payload
    /// (byte[]). MAVLink 1 frames carry the full payload, extensions included; MAVLink 2 frames drop
    /// the payload's trailing zero bytes. Ids above 255 are always framed as MAVLink 2.
    /// </summary>
    public byte[] GenerateMAVLinkPacket20(MAVLINK_MSG_ID messageType, object payload, bool sign, byte sysid, byte compid, int sequence)
    {
        if (sign)
            throw new NotSupportedException("MAVLink 2 signing is not supported.");
        uint id = (uint)messageType;
        var info = Messages.Find(id) ?? throw new ArgumentException($"Unknown message id {id}.", nameof(messageType));
        var body = new byte[info.MaxLength];
        if (payload is byte[] raw)
            Array.Copy(raw, body, Math.Min(raw.Length, body.Length));
        else if (info.Encode != null)
            info.Encode(payload, body);
        else
            throw new ArgumentException($"No encoder for message {info.Name}.", nameof(payload));

        bool v2 = _useMavlink2 || id > 255;
        int len = body.Length;
        if (v2)
            while (len > 1 && body[len - 1] == 0)
                len--;

        int header = v2 ? Header2 : Header1;
        var frame = new byte[header + len + 2];
        frame[1] = (byte)len;
        if (v2)
        {
            frame[0] = Stx2;
            frame[4] = (byte)sequence;
            frame[5] = sysid;
            frame[6] = compid;
            frame[7] = (byte)id;
            frame[8] = (byte)(id >> 8);
            frame[9] = (byte)(id >> 16);
        }
        else
        {
            frame[0] = Stx1;
            frame[2] = (byte)sequence;
            frame[3] = sysid;
            frame[4] = compid;
            frame[5] = (byte)id;
        }
        Array.Copy(body, 0, frame, header, len);
        ushort crc = Crc(frame, 1, header - 1 + len, info.CrcExtra);
        frame[header + len] = (byte)crc;
        frame[header + len + 1] = (byte)(crc >> 8);
        return frame;
    }

    /// <summary>
    /// Reads the next frame. A FileStream is read as a .tlog. Returns null for a frame that fails
    /// its CRC or has an unknown id (reading goes on after its start byte). Throws
    /// EndOfStreamException at the end of the stream; the stream's own exceptions (such as a read
    /// TimeoutException) pass through.
    /// </summary>
    public MAVLinkMessage? ReadPacket(Stream stream)
    {
        return stream is FileStream file ? ReadTlogRecord(file) : ReadLive(stream);
    }

    private MAVLinkMessage? ReadLive(Stream stream)
    {
        while (true)
        {
            while (_rxStart < _rxEnd && _rx[_rxStart] != Stx1 && _rx[_rxStart] != Stx2)
                _rxStart++;
            int available = _rxEnd - _rxStart;
            int total = available > 0 ? FrameLength(_rx, _rxStart, available) : 0;
            if (total == 0 || available < total)
            {
                Fill(stream);
                continue;
            }

            if (!IsValid(_rx, _rxStart, total))
            {
                _rxStart++;
                return null;
            }
            var frame = _rx.AsSpan(_rxStart, total).ToArray();
            _rxStart += total;
            return new MAVLinkMessage(frame, DateTime.Now);
        }
    }

    private void Fill(Stream stream)
    {
        if (_rxStart > 0)
        {
            Array.Copy(_rx, _rxStart, _rx, 0, _rxEnd - _rxStart);
            _rxEnd -= _rxStart;
            _rxStart = 0;
        }
        int n = stream.Read(_rx, _rxEnd, _rx.Length - _rxEnd);
        if (n <= 0)
            throw new EndOfStreamException();
        _rxEnd += n;
    }

    private static MAVLinkMessage? ReadTlogRecord(FileStream fs)
    {
        long start = fs.Position;
        var stamp = new byte[8];
        if (ReadFull(fs, stamp, 0, 8) < 8)
            throw new EndOfStreamException();

        // Anything that is not a whole, valid frame after the stamp is skipped one byte at a time,
        // so the next record is found again.
        var frame = new byte[MaxFrame];
        int got = ReadFull(fs, frame, 0, 1);
        if (got == 1 && (frame[0] == Stx1 || frame[0] == Stx2))
        {
            int header = frame[0] == Stx2 ? Header2 : Header1;
            got += ReadFull(fs, frame, 1, header - 1);
            int total = got == header ? FrameLength(frame, 0, header) : 0;
            if (total > 0 && ReadFull(fs, frame, header, total - header) == total - header && IsValid(frame, 0, total))
                return new MAVLinkMessage(frame.AsSpan(0, total).ToArray(), StampToTime(BinaryPrimitives.ReadInt64BigEndian(stamp)));
        }
        fs.Position = start + 1;
        return null;
    }

    private static int ReadFull(Stream s, byte[] buffer, int offset, int count)
    {
        int done = 0;
        while (done < count)
        {
            int n = s.Read(buffer, offset + done, count - done);
            if (n <= 0)
                break;
            done += n;
        }
        return done;
    }

    private static DateTime StampToTime(long microseconds)
    {
        long maxMicros = (DateTime.MaxValue - DateTime.UnixEpoch).Ticks / 10 - 1;
        return microseconds < 0 || microseconds > maxMicros
            ? default
            : DateTime.UnixEpoch.AddTicks(microseconds * 10).ToLocalTime();
    }

    /// <summary>Whole frame length from its header, or 0 while the header is incomplete.</summary>
    private static int FrameLength(byte[] b, int o, int available)
    {
        if (b[o] == Stx2)
        {
            if (available < Header2)
                return 0;
            bool signed = (b[o + 2] & IncompatSigned) != 0;
            return Header2 + b[o + 1] + 2 + (signed ? SignatureLength : 0);
        }
        return available < Header1 ? 0 : Header1 + b[o + 1] + 2;
    }

    /// <summary>Known id, no unknown incompatibility flag and a matching CRC.</summary>
    private static bool IsValid(byte[] b, int o, int total)
    {
        bool v2 = b[o] == Stx2;
        if (v2 && (b[o + 2] & ~IncompatSigned) != 0)
            return false;
        uint id = v2 ? (uint)(b[o + 7] | b[o + 8] << 8 | b[o + 9] << 16) : b[o + 5];
        var info = Messages.Find(id);
        if (info == null)
            return false;
        int header = v2 ? Header2 : Header1;
        int len = b[o + 1];
        ushort crc = Crc(b, o + 1, header - 1 + len, info.CrcExtra);
        return b[o + header + len] == (byte)crc && b[o + header + len + 1] == (byte)(crc >> 8);
    }

    /// <summary>X.25 CRC (CRC-16/MCRF4XX) of the bytes, then of the message's CRC extra.</summary>
    private static ushort Crc(byte[] b, int offset, int count, byte crcExtra)
    {
        ushort crc = 0xFFFF;
        for (int i = offset; i < offset + count; i++)
            crc = CrcAccumulate(b[i], crc);
        return CrcAccumulate(crcExtra, crc);
    }

    private static ushort CrcAccumulate(byte value, ushort crc)
    {
        int tmp = (value ^ crc) & 0xFF;
        tmp = (tmp ^ (tmp << 4)) & 0xFF;
        return (ushort)((crc >> 8) ^ (tmp << 8) ^ (tmp << 3) ^ (tmp >> 4));
    }
}
