using System.IO.Compression;
using System.Text.Json;

namespace GcsX.Services;

/// <summary>
/// An ArduPilot .apj file: JSON with the target <c>board_id</c>, the flash image as base64 of
/// zlib data (<c>image</c>, <c>image_size</c>) and the source <c>git_identity</c>.
/// </summary>
public sealed class ApjFirmware
{
    public int BoardId { get; private init; }

    /// <summary>The decompressed flash image.</summary>
    public byte[] Image { get; private init; } = Array.Empty<byte>();

    public string? GitIdentity { get; private init; }

    /// <summary>True when the file also carries an image for the board's external flash.</summary>
    public bool HasExternalFlashImage { get; private init; }

    public static ApjFirmware Load(string path) => Load(File.ReadAllBytes(path));

    /// <summary>Parses the bytes of a whole .apj file.</summary>
    public static ApjFirmware Load(byte[] image)
    {
        using var doc = JsonDocument.Parse(image);
        var root = doc.RootElement;
        if (!root.TryGetProperty("board_id", out var id) || !id.TryGetInt32(out int boardId))
            throw new InvalidDataException("No board_id in the .apj file.");
        if (!root.TryGetProperty("image", out var img) || img.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("No image in the .apj file.");

        byte[] flash = Inflate(img.GetBytesFromBase64());
        if (root.TryGetProperty("image_size", out var size) && size.TryGetInt32(out int expected) && expected != flash.Length)
            throw new InvalidDataException($"The .apj image is {flash.Length:N0} bytes, but image_size says {expected:N0}.");

        return new ApjFirmware
        {
            BoardId = boardId,
            Image = flash,
            GitIdentity = root.TryGetProperty("git_identity", out var git) && git.ValueKind == JsonValueKind.String
                ? git.GetString() : null,
            // Builds write extf_image even when it is empty, so the decoded length decides.
            HasExternalFlashImage = root.TryGetProperty("extf_image", out var extf)
                && extf.ValueKind == JsonValueKind.String && Inflate(extf.GetBytesFromBase64()).Length > 0,
        };
    }

    static byte[] Inflate(byte[] zlib)
    {
        using var input = new ZLibStream(new MemoryStream(zlib), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }
}
