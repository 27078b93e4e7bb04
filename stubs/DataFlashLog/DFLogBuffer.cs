// Stand-in for the DataFlash log library the program was written against: reads a DataFlash
// binary log (.bin) and gives one text line per record, "NAME, v1, v2, ...", as in a text log.
using System.Buffers.Binary;
using System.Collections;
using System.Globalization;
using System.Text;

namespace MissionPlanner.Utilities;

public sealed class DFLogBuffer : IEnumerable<string>, IDisposable
{
    private const byte Head1 = 0xA3;
    private const byte Head2 = 0x95;
    private const byte FmtType = 128;

    private sealed record Format(string Name, int Length, string Types, bool Decodable);

    private byte[] _data;
    // Every record in file order, with the format in force at that point; null when the record
    // cannot be decoded (type without FMT, or cut off by the end of the file).
    private readonly List<(int Offset, Format? Format)> _records = new();

    public DFLogBuffer(string path) : this(File.ReadAllBytes(path))
    {
    }

    /// <summary>Reads the stream from its position to its end; the stream stays open.</summary>
    public DFLogBuffer(Stream stream) : this(ReadAll(stream))
    {
    }

    private DFLogBuffer(byte[] data)
    {
        _data = data;
        Index();
    }

    /// <summary>Number of records, the undecodable ones included; one line each.</summary>
    public int Count => _records.Count;

    public IEnumerator<string> GetEnumerator()
    {
        foreach (var (offset, format) in _records)
            yield return format == null ? string.Empty : Line(offset, format);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        _data = Array.Empty<byte>();
        _records.Clear();
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Finds the records: each starts with 0xA3 0x95 and a type byte, and is as long as the FMT of
    /// that type says. Bytes between records are skipped until the next sync pair.
    /// </summary>
    private void Index()
    {
        var formats = new Dictionary<byte, Format> { [FmtType] = new Format("FMT", 89, "BBnNZ", true) };
        int i = 0;
        while (i + 3 <= _data.Length)
        {
            if (_data[i] != Head1 || _data[i + 1] != Head2)
            {
                i++;
                continue;
            }

            byte type = _data[i + 2];
            if (formats.TryGetValue(type, out var format) && format.Length >= 3 && i + format.Length <= _data.Length)
            {
                if (type == FmtType)
                {
                    string types = Text(i + 9, 16);
                    formats[_data[i + 3]] = new Format(Text(i + 5, 4), _data[i + 4], types, types.All(c => Size(c) > 0));
                }
                _records.Add((i, format.Decodable ? format : null));
                i += format.Length;
            }
            else
            {
                _records.Add((i, null));
                i++;
            }
        }
    }

    private string Line(int offset, Format format)
    {
        var sb = new StringBuilder(format.Name);
        int pos = offset + 3;
        int end = offset + format.Length;
        foreach (char c in format.Types)
        {
            int size = Size(c);
            if (pos + size > end)
                break;
            sb.Append(", ").Append(Value(c, pos));
            pos += size;
        }
        return sb.ToString();
    }

    private static int Size(char c) => c switch
    {
        'b' or 'B' or 'M' => 1,
        'h' or 'H' or 'c' or 'C' => 2,
        'i' or 'I' or 'f' or 'e' or 'E' or 'L' or 'n' => 4,
        'q' or 'Q' or 'd' => 8,
        'N' => 16,
        'Z' or 'a' => 64,
        _ => 0,
    };

    private string Value(char c, int pos)
    {
        var s = _data.AsSpan(pos);
        var inv = CultureInfo.InvariantCulture;
        return c switch
        {
            'b' => ((sbyte)s[0]).ToString(inv),
            'B' or 'M' => s[0].ToString(inv),
            'h' => BinaryPrimitives.ReadInt16LittleEndian(s).ToString(inv),
            'H' => BinaryPrimitives.ReadUInt16LittleEndian(s).ToString(inv),
            'i' => BinaryPrimitives.ReadInt32LittleEndian(s).ToString(inv),
            'I' => BinaryPrimitives.ReadUInt32LittleEndian(s).ToString(inv),
            'q' => BinaryPrimitives.ReadInt64LittleEndian(s).ToString(inv),
            'Q' => BinaryPrimitives.ReadUInt64LittleEndian(s).ToString(inv),
            'f' => BinaryPrimitives.ReadSingleLittleEndian(s).ToString(inv),
            'd' => BinaryPrimitives.ReadDoubleLittleEndian(s).ToString(inv),
            'c' => (BinaryPrimitives.ReadInt16LittleEndian(s) / 100.0).ToString(inv),
            'C' => (BinaryPrimitives.ReadUInt16LittleEndian(s) / 100.0).ToString(inv),
            'e' => (BinaryPrimitives.ReadInt32LittleEndian(s) / 100.0).ToString(inv),
            'E' => (BinaryPrimitives.ReadUInt32LittleEndian(s) / 100.0).ToString(inv),
            'L' => (BinaryPrimitives.ReadInt32LittleEndian(s) / 1e7).ToString(inv),
            'n' => Text(pos, 4),
            'N' => Text(pos, 16),
            'Z' => Text(pos, 64),
            // int16[32], written space-separated so it stays one comma-separated column.
            _ => "[" + string.Join(" ", Enumerable.Range(0, 32).Select(k => BinaryPrimitives.ReadInt16LittleEndian(_data.AsSpan(pos + k * 2)))) + "]",
        };
    }

    /// <summary>Fixed-width NUL-padded text field.</summary>
    private string Text(int pos, int length) => Encoding.ASCII.GetString(_data, pos, length).Trim('\0');
}
