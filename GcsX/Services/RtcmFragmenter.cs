namespace GcsX.Services;

/// <summary>One piece of MAVLink v2 GPS_RTCM_DATA: flags byte (bit0 = fragmented,
/// bits1-2 = fragment id, bits3-7 = sequence), true data length, and a fixed
/// 180-byte fragment buffer.</summary>
public readonly record struct RtcmFragment(byte Flags, byte Len, byte[] Data);

/// <summary>Splits an RTCM frame into GPS_RTCM_DATA fragments: one fragment when
/// the frame fits in 180 bytes, up to four fragments otherwise; frames longer than
/// the 720-byte maximum are dropped (returns null).</summary>
public static class RtcmFragmenter
{
    public const int FragmentSize = 180;
    public const int MaxFrameBytes = 720;

    /// <summary>Returns the fragments for one RTCM frame, or null if the frame
    /// exceeds <see cref="MaxFrameBytes"/> and must be dropped. The caller owns
    /// sequence numbering (5 bits, 0-31) across calls and packets.</summary>
    public static List<RtcmFragment> Fragment(byte[] frame, byte sequence)
    {
        // Frames longer than four fragments can't be represented, so they are dropped rather than
        // truncated.
        if (frame.Length > MaxFrameBytes) return null;
        var result = new List<RtcmFragment>();
        if (frame.Length <= FragmentSize)
        {
            // The buffer is always the full 180 bytes so the packet payload has a fixed size; Len
            // carries the real length and flags stay 0 for an unfragmented frame.
            var buf = new byte[FragmentSize];
            Array.Copy(frame, buf, frame.Length);
            result.Add(new RtcmFragment(0, (byte)frame.Length, buf));
            return result;
        }

        // A frame of exactly 360 or 540 bytes yields one trailing zero-length fragment; 400 bytes
        // gives 3 fragments of 180, 180 and 40.
        int count = Math.Min(frame.Length / FragmentSize + 1, 4);
        for (int i = 0; i < count; i++)
        {
            int offset = i * FragmentSize;
            int chunk = Math.Max(0, Math.Min(FragmentSize, frame.Length - offset));
            var buf = new byte[FragmentSize];
            Array.Copy(frame, offset, buf, 0, chunk);
            // Bit 0 marks the packet as fragmented, bits 1-2 carry the fragment index and bits 3-7
            // carry the low five bits of the caller's sequence.
            byte flags = (byte)(1 | ((i & 0x3) << 1) | ((sequence & 0x1F) << 3));
            result.Add(new RtcmFragment(flags, (byte)chunk, buf));
        }
        return result;
    }
}
