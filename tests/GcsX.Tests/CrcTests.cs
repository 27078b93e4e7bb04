/*
 * Checks two CRC-32 helpers against the standard check string. ZlibCrc32 is the usual CRC-32 with
 * the initial value and final XOR, for buffers and streams. FlashCrc32 uses the same table with
 * neither, so running values can be chained. Expected pads an image with 0xFF bytes up to a flash
 * size before checksumming.
 */
using System.Text;
using GcsX.Utils;
using Xunit;

namespace GcsX.Tests;

public class CrcTests
{
    /// <summary>
    /// "123456789" is the conventional CRC check input.
    /// </summary>
    private static readonly byte[] Check = Encoding.ASCII.GetBytes("123456789");

    [Fact]
    public void ZlibCrc32_MatchesStandardCheckValue()
    {
        // 0xCBF43926 is the published CRC-32 check value for that input.
        Assert.Equal(0xCBF43926u, ZlibCrc32.Compute(Check));
        Assert.Equal("cbf43926", ZlibCrc32.Hex(Check));
        Assert.Equal(0xCBF43926u, ZlibCrc32.Compute(new MemoryStream(Check)));
    }

    [Fact]
    public void FlashCrc32_IsTheTableWithoutInitOrFinalXor()
    {
        Assert.Equal(0u, FlashCrc32.Of(ReadOnlySpan<byte>.Empty));
        // Starting from 0xFFFFFFFF and XORing the result with 0xFFFFFFFF turns FlashCrc32 back
        // into the standard CRC-32.
        Assert.Equal(0xCBF43926u, FlashCrc32.Update(0xFFFFFFFFu, Check) ^ 0xFFFFFFFFu);
        // A running CRC continued over the second half equals the CRC of the whole.
        Assert.Equal(FlashCrc32.Of(Check), FlashCrc32.Update(FlashCrc32.Of(Check.AsSpan(0, 4)), Check.AsSpan(4)));
    }

    [Fact]
    public void FlashCrc32_Expected_PadsWithFfUpToFlashSize()
    {
        // 9 bytes plus 7 bytes of 0xFF make 16, the flash size passed to Expected.
        var padded = Check.Concat(Enumerable.Repeat((byte)0xFF, 7)).ToArray();
        Assert.Equal(FlashCrc32.Of(padded), FlashCrc32.Expected(Check, 16));
        // With a flash size smaller than the image, nothing is padded and the result is the CRC of
        // the image alone.
        Assert.Equal(FlashCrc32.Of(Check), FlashCrc32.Expected(Check, 4));
    }
}
