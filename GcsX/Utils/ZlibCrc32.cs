using System;
using System.IO;

namespace GcsX.Utils;

/// <summary>
/// zlib 호환 crc32 — 시작값 0xFFFFFFFF, 최종 보수.
/// 표준 검산: "123456789" → 0xCBF43926, "" → 0.
/// </summary>
public static class ZlibCrc32
{
    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // A start of 0xFFFFFFFF together with the final complement makes this differ from
        // FlashCrc32 for the same bytes.
        uint crc = 0xFFFFFFFFu;
        uint[] table = Crc32Table.Value;
        foreach (byte b in data)
            crc = table[(crc ^ b) & 0xFFu] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu; // 최종 보수
    }

    /// <summary>
    /// Reads from the current position to the end and does not rewind or dispose the stream.
    /// </summary>
    public static uint Compute(Stream stream)
    {
        uint crc = 0xFFFFFFFFu;
        // 81920 bytes stays below the large object heap threshold.
        var buf = new byte[81920];
        int n;
        uint[] table = Crc32Table.Value;
        while ((n = stream.Read(buf, 0, buf.Length)) > 0)
            for (int i = 0; i < n; i++)
                crc = table[(crc ^ buf[i]) & 0xFFu] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    /// <summary>8자리 소문자 16진수 문자열.</summary>
    public static string ToHex(uint crc) => crc.ToString("x8");

    // 바이트열의 crc32를 8자리 소문자 16진수로.
    public static string Hex(ReadOnlySpan<byte> data) => ToHex(Compute(data));
}
