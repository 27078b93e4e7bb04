using System;

namespace GcsX.Utils;

/// <summary>
/// 플래시 이미지 무결성 CRC-32.
///
/// 반사형(LSB-first) 다항식 0xEDB88320, 초기값 0, 최종 보수 없음.
/// 조각별 결과를 다음 호출의 시작값으로 넘겨 이어서 계산할 수 있다.
/// </summary>
public static class FlashCrc32
{
    /// <summary>초기값.</summary>
    public const uint Init = 0u;

    /// <summary>Continue a running CRC over the given bytes.</summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        // This table holds no initial or final XOR, so the caller's crc value controls both.
        uint[] table = Crc32Table.Value;
        foreach (byte b in data)
        {
            crc = table[(crc ^ b) & 0xFFu] ^ (crc >> 8);
        }
        return crc;
    }

    /// <summary>
    /// With start value 0, an empty input gives 0.
    /// </summary>
    public static uint Of(ReadOnlySpan<byte> data) => Update(Init, data);

    /// <summary>
    /// 이미지의 CRC를 구한 뒤, 이미지 끝부터 <paramref name="flashSize"/>까지를
    /// 0xFF 패딩 바이트로 채운 것처럼 이어서 계산한다.
    /// </summary>
    public static uint Expected(ReadOnlySpan<byte> image, int flashSize)
    {
        uint crc = Update(Init, image);
        uint[] table = Crc32Table.Value;
        // A flashSize at or below the image length adds no padding.
        for (int i = image.Length; i < flashSize; i++)
            crc = table[(crc ^ 0xFFu) & 0xFFu] ^ (crc >> 8); // 0xFF 패딩
        return crc;
    }
}
