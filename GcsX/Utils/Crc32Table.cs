namespace GcsX.Utils;

// CRC-32 조회 테이블 — LSB-first, 다항식 0xEDB88320 반사형.
// init/final xor 없음: 호출부가 시작값을 관리한다(FlashCrc32/ZlibCrc32 참고).
internal static class Crc32Table
{
    /// <summary>
    /// Entry i is i shifted right eight times, XORing in the polynomial whenever the low bit is 1.
    /// </summary>
    private static uint[] Build()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1u) != 0u ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    /// <summary>
    /// Built once during static initialization and shared by all callers; no caller shown writes to
    /// it.
    /// </summary>
    internal static readonly uint[] Value = Build();
}
