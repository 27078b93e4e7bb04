using System.Text;
using System.Text.RegularExpressions;

namespace GcsX.Services;

/// <summary>
/// What a firmware upload to the relay says about itself: the target device code, the file name
/// in the relay's charset (letters, digits, '.', '_', '+', '-'), and the zlib CRC-32 of the
/// uploaded bytes as 8 hex digits.
/// </summary>
public sealed class RelayStageRequest
{
    static readonly Regex DeviceCode = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
    static readonly Regex Crc = new("^[0-9a-fA-F]{8}$", RegexOptions.CultureInvariant);

    public required string Device { get; init; }

    /// <summary>The file name sent to the relay.</summary>
    public required string Name { get; init; }

    /// <summary>The file name as given, before unsupported characters were replaced.</summary>
    public required string OriginalName { get; init; }

    public bool NameWasSanitized => Name != OriginalName;

    /// <summary>Lower-case hex.</summary>
    public required string Crc32 { get; init; }

    /// <summary>Letters, digits, '_' or '-', 1 to 64 characters (e.g. SM-S938N-faef7b4a).</summary>
    public static bool IsValidDeviceCode(string? device) => device != null && DeviceCode.IsMatch(device);

    /// <exception cref="ArgumentException">A device code, size or CRC the relay would refuse.</exception>
    public static RelayStageRequest Create(string device, string fileName, int size, string crc32Hex)
    {
        if (!IsValidDeviceCode(device))
            throw new ArgumentException(RemoteFlashReadiness.BlockedBadDeviceCode, nameof(device));
        if (size <= 0)
            throw new ArgumentOutOfRangeException(nameof(size), size, "The firmware file is empty.");
        if (crc32Hex == null || !Crc.IsMatch(crc32Hex))
            throw new ArgumentException("The CRC-32 must be 8 hex digits.", nameof(crc32Hex));

        var original = fileName ?? "";
        var name = new StringBuilder(original.Length);
        foreach (char c in original)
            name.Append(char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '+' or '-' ? c : '_');
        return new RelayStageRequest
        {
            Device = device,
            Name = name.Length > 0 ? name.ToString() : "firmware.apj",
            OriginalName = original,
            Crc32 = crc32Hex.ToLowerInvariant(),
        };
    }
}
