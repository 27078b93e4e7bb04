using System.Buffers.Binary;
using System.Text;

namespace GcsX.Services;

/// <summary>Decoder for ArduPilot's packed parameter blob.
///
/// Wire format:
/// <code>
/// [magic u16][num_params u16][total_params u16][entries...]
/// each entry: [flags:4|type:4][name_len-1:4|common_len:4][name][value]
/// </code>
/// Names are prefix-compressed: an entry shares its first <c>common_len</c>
/// characters with the previously decoded name and stores only the fresh
/// characters. Values are raw little-endian int8/int16/int32/float. With the
/// defaults magic (0x671C), an entry whose flag bit 0 is set carries its value
/// bytes twice (value followed by default). Zero bytes between entries are padding.
/// Short or malformed data is reported via <see cref="Result.Status"/>, never
/// silently returned as success.
/// </summary>
public static class PackedParamDecoder
{
    public const ushort Magic = 0x671B;
    public const ushort MagicWithDefaults = 0x671C;

    // Decoded entries may fall short of the declared count by this many before
    // the packet is reported as ShortCount.
    public const int DeclaredCountTolerance = 2;

    public enum DecodeStatus
    {
        /// <summary>Decoded a plausible set of parameters.</summary>
        Ok,

        /// <summary>The data is impossibly short for even the container header.</summary>
        TooShort,

        /// <summary>First word is not a known magic.</summary>
        BadMagic,

        /// <summary>An entry used a value type outside 1..4.</summary>
        UnknownType,

        /// <summary>An entry ran past the supplied length or the received byte ranges.</summary>
        Truncated,

        /// <summary>Far fewer parameters decoded than the sender declared, or none
        /// at all.</summary>
        ShortCount,
    }

    public sealed class Result
    {
        // Last-wins semantics.
        public Dictionary<string, float> Parameters { get; } = new();

        /// <summary>Number of real NAME/VALUE pairs seen, including repeats of a
        /// name already present in <see cref="Parameters"/>.</summary>
        public int DecodedEntries { get; internal set; }

        public ushort MagicValue { get; internal set; }

        /// <summary>Parameter count declared in the header.</summary>
        public ushort NumParams { get; internal set; }

        /// <summary>Total parameter count declared in the header.</summary>
        public ushort TotalParams { get; internal set; }

        public DecodeStatus Status { get; internal set; }

        /// <summary>Bytes actually parsed from the supplied range.</summary>
        public uint ConsumedBytes { get; internal set; }

        /// <summary>True when the whole declared packet decoded cleanly.</summary>
        public bool IsComplete => Status == DecodeStatus.Ok;

        public string Describe() =>
            $"status={Status}, decoded={DecodedEntries}, unique={Parameters.Count}, " +
            $"num_params={NumParams}, total_params={TotalParams}, " +
            $"magic=0x{MagicValue:X4}, consumed={ConsumedBytes}";
    }

    private static int ValueSize(int type) => type switch
    {
        1 => 1, // INT8
        2 => 2, // INT16
        3 => 4, // INT32
        4 => 4, // FLOAT
        _ => 0,
    };

    /// <summary>Decodes a complete packed-parameter blob.</summary>
    /// <param name="data">Reassembled transfer bytes.</param>
    /// <param name="length">Valid byte count, capped to
    /// <paramref name="data"/>.Length. Bytes past this are never read.</param>
    /// <param name="covered">Optional. The byte runs actually received. When
    /// supplied, any entry extending past a run is reported
    /// <see cref="DecodeStatus.Truncated"/>.</param>
    public static Result Decode(byte[] data, uint length, FtpByteRanges covered = null)
    {
        var result = new Result();

        // Six bytes are needed for the magic and the two count words.
        if (data == null || length < 6 || data.Length < 6)
        {
            result.Status = DecodeStatus.TooShort;
            return result;
        }
        // Never let the caller-claimed length exceed the buffer.
        if (length > (uint)data.Length) length = (uint)data.Length;

        result.MagicValue = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(0));
        result.NumParams = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));
        result.TotalParams = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4));

        if (result.MagicValue is not (Magic or MagicWithDefaults))
        {
            result.Status = DecodeStatus.BadMagic;
            return result;
        }

        bool hasDefaults = result.MagicValue == MagicWithDefaults;
        string name = string.Empty;
        uint i = 6;
        DecodeStatus status = DecodeStatus.Ok;

        while (i < length)
        {
            uint before = i;
            // A zero first byte can't be a valid entry, since type 0 is unknown, so it is skipped
            // as padding.
            if (data[i] == 0) { i++; continue; }

            if (i + 2 > length) { status = DecodeStatus.Truncated; break; }

            byte n1 = data[i];
            byte n2 = data[i + 1];
            int h = (n1 >> 4) & 0x0F;       // entry flags
            int ty = n1 & 0x0F;             // value type
            int vs = ValueSize(ty);
            if (vs == 0) { status = DecodeStatus.UnknownType; break; }

            // The high nibble stores length minus one, so a stored 0 means one new character and
            // 15 means 16.
            int l = ((n2 >> 4) & 0x0F) + 1; // new name characters, always 1..16
            int nameLen = n2 & 0x0F;        // characters shared with the previous name

            // With defaults, a flagged entry carries its value followed by the default.
            int encLen = (hasDefaults && (h & 0x1) != 0) ? vs * 2 : vs;

            uint entryLen = (uint)(2 + l + encLen);
            // Bounds are checked against the whole entry before any name or value byte is read, so
            // reads below never run past length.
            if (before + entryLen > length) { status = DecodeStatus.Truncated; break; }

            if (covered != null && !covered.Covers(before, entryLen))
            { status = DecodeStatus.Truncated; break; }

            i += 2;
            string fresh = Encoding.ASCII.GetString(data, (int)i, l);
            i += (uint)l;

            // A shared length longer than the previous name can't be applied, so only the fresh
            // characters are used.
            string fullName = nameLen > 0 && nameLen <= name.Length
                ? string.Concat(name.AsSpan(0, nameLen), fresh.AsSpan())
                : fresh;

            // The untrimmed name is kept as the prefix source for the next entry, so shared
            // lengths count any trailing NULs.
            name = fullName;

            float value = ty switch
            {
                1 => unchecked((sbyte)data[i]),
                2 => BitConverter.ToInt16(data, (int)i),
                3 => BitConverter.ToInt32(data, (int)i),
                _ => BitConverter.ToSingle(data, (int)i),
            };
            i += (uint)encLen;

            // Names that are entirely NUL don't count as entries.
            string cleanName = fullName.TrimEnd('\0');
            if (cleanName.Length > 0)
            {
                // Last occurrence wins.
                result.Parameters[cleanName] = value;
                result.DecodedEntries++;
            }
        }

        // On an early break this is the offset of the failing entry, not the end of the data.
        result.ConsumedBytes = i;

        // A packet that decoded cleanly but handed us far fewer parameters than
        // it declared is the signature of a stale / mis-assembled transfer buffer.
        if (status == DecodeStatus.Ok
            && result.NumParams > 0
            && result.DecodedEntries + DeclaredCountTolerance < result.NumParams)
        {
            // Only an otherwise clean decode is reclassified, so Truncated or UnknownType is never
            // hidden.
            status = DecodeStatus.ShortCount;
        }

        // Declaring zero parameters and carrying none is still an error.
        if (status == DecodeStatus.Ok
            && result.NumParams == 0
            && result.DecodedEntries == 0)
        {
            status = DecodeStatus.ShortCount;
        }

        result.Status = status;
        return result;
    }
}
