// Stand-in for the MAVLink library the program was written against: lookup of a message's name,
// CRC extra, payload lengths and codec by id, and the little-endian field readers and writers that
// the generated codecs (Messages.g.cs) use.
using System.Buffers.Binary;

namespace MAVLink;

internal sealed record MessageInfo(string Name, byte CrcExtra, int MinLength, int MaxLength)
{
    public Func<byte[], object>? Decode { get; set; }
    public Action<object, byte[]>? Encode { get; set; }
}

internal static partial class Messages
{
    private static readonly Dictionary<uint, MessageInfo> ById = new();

    static Messages()
    {
        foreach (var m in Table)
            ById[m.Id] = new MessageInfo(m.Name, m.CrcExtra, m.MinLength, m.MaxLength);
        AddCodecs();
    }

    public static MessageInfo? Find(uint id) => ById.GetValueOrDefault(id);

    private static void Add(uint id, Func<byte[], object> decode, Action<object, byte[]> encode)
    {
        ById[id].Decode = decode;
        ById[id].Encode = encode;
    }
}

internal static class Wire
{
    public static byte U8(byte[] p, int o) => p[o];
    public static sbyte I8(byte[] p, int o) => (sbyte)p[o];
    public static short I16(byte[] p, int o) => BinaryPrimitives.ReadInt16LittleEndian(p.AsSpan(o));
    public static ushort U16(byte[] p, int o) => BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(o));
    public static int I32(byte[] p, int o) => BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(o));
    public static uint U32(byte[] p, int o) => BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(o));
    public static long I64(byte[] p, int o) => BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(o));
    public static ulong U64(byte[] p, int o) => BinaryPrimitives.ReadUInt64LittleEndian(p.AsSpan(o));
    public static float F32(byte[] p, int o) => BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(o));
    public static double F64(byte[] p, int o) => BinaryPrimitives.ReadDoubleLittleEndian(p.AsSpan(o));

    public static T[] ReadArray<T>(byte[] p, int o, int count, int size, Func<byte[], int, T> read)
    {
        var a = new T[count];
        for (int i = 0; i < count; i++)
            a[i] = read(p, o + i * size);
        return a;
    }

    public static void Put(byte[] p, int o, byte v) => p[o] = v;
    public static void Put(byte[] p, int o, sbyte v) => p[o] = (byte)v;
    public static void Put(byte[] p, int o, short v) => BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(o), v);
    public static void Put(byte[] p, int o, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(o), v);
    public static void Put(byte[] p, int o, int v) => BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(o), v);
    public static void Put(byte[] p, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(o), v);
    public static void Put(byte[] p, int o, long v) => BinaryPrimitives.WriteInt64LittleEndian(p.AsSpan(o), v);
    public static void Put(byte[] p, int o, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(p.AsSpan(o), v);
    public static void Put(byte[] p, int o, float v) => BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(o), v);
    public static void Put(byte[] p, int o, double v) => BinaryPrimitives.WriteDoubleLittleEndian(p.AsSpan(o), v);

    /// <summary>Writes at most count elements; a null or short array leaves the rest zero.</summary>
    public static void PutArray<T>(byte[] p, int o, T[]? a, int count, int size, Action<byte[], int, T> put)
    {
        if (a == null)
            return;
        for (int i = 0; i < Math.Min(count, a.Length); i++)
            put(p, o + i * size, a[i]);
    }
}
