using System.Globalization;

namespace GcsX.Services;

/// <summary>Parses an RTCM message-number filter ("1005, 1074 1007") into a set.
/// Returns null when no positive in-range number is found i.e. filtering disabled
/// rather than "forward nothing".</summary>
public static class RtcmFilterParser
{
    public static HashSet<int> Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var set = new HashSet<int>();
        foreach (var tok in text.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // NumberStyles.None rejects signs, decimals and whitespace, and only numbers 1..4095
            // are kept, matching RTCM's 12-bit message number range.
            if (int.TryParse(tok, NumberStyles.None, CultureInfo.InvariantCulture, out int n)
                && n > 0 && n < 4096)
                set.Add(n);
        }
        // An empty set would block every message, so no valid token at all means filtering is off.
        return set.Count > 0 ? set : null;
    }
}
