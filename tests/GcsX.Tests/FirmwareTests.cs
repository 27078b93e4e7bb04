/*
 * Holds two test classes for firmware delivery. ApjAndUploaderTests builds .apj files in memory,
 * which are JSON holding a base64, zlib-compressed image. It runs FirmwareUploader against
 * FakeBootloader, a Stream that parses serial bootloader commands as they are written and queues
 * the replies. The uploader probes candidate ports, syncs and identifies the board, and checks the
 * board id before erasing. It then programs, compares the board's flash CRC with the expected one
 * and reboots. RelayTests checks input validation for staging requests and relay endpoints, then
 * drives RelayFirmwareClient over a stub HTTP handler. It covers the request shape, answer parsing
 * and the mapping of failures to RelayFirmwareException codes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;
using Xunit;

namespace GcsX.Tests;

public class ApjAndUploaderTests
{
    /// <summary>
    /// The board id written into the test firmware. FakeBootloader instances built with it are
    /// matching boards.
    /// </summary>
    const int BoardId = 140;

    /// <summary>
    /// Builds the .apj JSON: the image is zlib-compressed, base64-encoded and stored beside its
    /// uncompressed size and the board id.
    /// </summary>
    static byte[] MakeApj(int boardId, byte[] image)
    {
        var zlib = new MemoryStream();
        // Disposing the ZLibStream flushes the final compressed block. leaveOpen keeps the
        // MemoryStream usable for ToArray afterwards.
        using (var z = new ZLibStream(zlib, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(image);
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["board_id"] = boardId,
            ["image"] = Convert.ToBase64String(zlib.ToArray()),
            ["image_size"] = image.Length,
            ["git_identity"] = "1a2b3c4d",
        });
    }

    /// <summary>
    /// FlashAsync takes a file path, so the .apj is written to a uniquely named temporary file.
    /// </summary>
    static string WriteApj(int boardId, byte[] image)
    {
        var path = Path.Combine(Path.GetTempPath(), $"gcsx-test-{Guid.NewGuid():N}.apj");
        File.WriteAllBytes(path, MakeApj(boardId, image));
        return path;
    }

    /// <summary>
    /// Gives a deterministic, non-constant byte pattern. (i * 7 + 3) wraps modulo 256, so a shifted
    /// or dropped byte shows up in comparisons.
    /// </summary>
    static byte[] SomeImage(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 3)).ToArray();

    [Fact]
    public void Apj_load_gives_board_id_decompressed_image_and_git_identity()
    {
        var image = SomeImage(1000);
        var fw = ApjFirmware.Load(MakeApj(BoardId, image));
        Assert.Equal(BoardId, fw.BoardId);
        Assert.Equal(image, fw.Image);
        Assert.Equal("1a2b3c4d", fw.GitIdentity);
        // A document with no board id and an empty image is rejected as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ApjFirmware.Load(Encoding.UTF8.GetBytes("{\"image\":\"\"}")));
    }

    /// <summary>
    /// Wires an uploader whose port opener records every name tried. Only /dev/ttyACM0 yields the
    /// fake board, and every other port throws IOException. The port lister offers three
    /// candidates.
    /// </summary>
    static (FirmwareUploader Uploader, List<string> Opened) Uploader(FakeBootloader board)
    {
        var opened = new List<string>();
        var uploader = new FirmwareUploader((name, _) =>
        {
            opened.Add(name);
            return name == "/dev/ttyACM0" ? board : throw new IOException("no such port");
        }, () => new[] { "/dev/ttyS0", "/dev/ttyUSB0", "/dev/ttyACM0" });
        return (uploader, opened);
    }

    [Fact]
    public async Task Flash_syncs_identifies_erases_programs_verifies_crc_and_reboots()
    {
        var image = SomeImage(1001); // neither a multiple of 4 nor of the 252-byte chunk
        // The fake starts with 4096 bytes of 0x55, so any byte not erased or programmed is
        // visible.
        var board = new FakeBootloader(BoardId, flashSize: 4096);
        var (uploader, opened) = Uploader(board);
        var progress = new Recorder();

        // Arguments in order: the .apj path, null, 115200 baud, reboot after flashing, no board-id
        // override, progress, a discarded log, no cancellation, and no port snapshot.
        bool rebooted = await uploader.FlashAsync(WriteApj(BoardId, image), null, 115200, rebootToFirmware: true,
            boardIdMismatch: false, progress: progress, log: _ => { }, ct: default, portsBeforeReboot: null);

        Assert.True(rebooted);
        Assert.True(uploader.CrcVerified);
        Assert.Equal(image, board.Flash[..image.Length]);
        Assert.All(board.Flash[image.Length..], b => Assert.Equal(0xFF, b)); // erased, padding included
        // The opcode trace starts with 0x21, then four 0x22 info queries, then the 0x23 erase.
        // Identification therefore finishes before anything is erased.
        Assert.Equal(new byte[] { 0x21, 0x22, 0x22, 0x22, 0x22, 0x23 }, board.Ops.Take(6));
        // The session ends with the 0x29 CRC request followed by 0x30.
        Assert.Equal(new byte[] { 0x29, 0x30 }, board.Ops.TakeLast(2));
        Assert.DoesNotContain("/dev/ttyS0", opened); // built-in UARTs are never probed
        // The first two progress reports are the negative values -2 and -1, before any fractional
        // progress. The last report is 1.
        Assert.Equal(new[] { -2d, -1d }, progress.Values.Take(2));
        Assert.Equal(1d, progress.Values.Last());
    }

    [Fact]
    public async Task Wrong_board_and_crc_mismatch_are_caught()
    {
        var image = SomeImage(600);
        var path = WriteApj(BoardId, image);

        var other = new FakeBootloader(9, flashSize: 4096);
        // Firmware built for board 140 meets a board reporting 9. The exception carries both ids.
        var mismatch = await Assert.ThrowsAsync<BoardIdMismatchException>(() => Uploader(other).Uploader.FlashAsync(
            path, null, 115200, true, boardIdMismatch: false, new Recorder(), _ => { }, default, null));
        Assert.Equal((BoardId, 9), (mismatch.FirmwareBoardId, mismatch.BoardId));
        Assert.DoesNotContain((byte)0x23, other.Ops); // nothing erased: the board keeps its firmware

        var forced = new FakeBootloader(9, flashSize: 4096);
        // Setting boardIdMismatch to true lets the same image be flashed onto the other board.
        Assert.True(await Uploader(forced).Uploader.FlashAsync(path, null, 115200, true, boardIdMismatch: true, new Recorder(), _ => { }, default, null));
        Assert.Equal(image, forced.Flash[..image.Length]);

        // CorruptCrc XORs the fake's CRC reply with 1, so it never matches the expected value. The
        // flash then fails with IOException and CrcVerified stays false.
        var corrupt = new FakeBootloader(BoardId, flashSize: 4096) { CorruptCrc = true };
        var (uploader, _) = Uploader(corrupt);
        await Assert.ThrowsAsync<IOException>(() => uploader.FlashAsync(path, null, 115200, true, false, new Recorder(), _ => { }, default, null));
        Assert.False(uploader.CrcVerified);
    }

    /// <summary>
    /// Collects progress values, locking the list so each Report append is atomic.
    /// </summary>
    sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = new();
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    /// <summary>A serial bootloader: answers each complete command the way the device does.</summary>
    sealed class FakeBootloader(int boardId, int flashSize) : Stream
    {
        public readonly byte[] Flash = Enumerable.Repeat((byte)0x55, flashSize).ToArray(); // old firmware
        public readonly List<byte> Ops = new();
        public bool CorruptCrc;
        /// <summary>
        /// _in buffers written bytes until a whole command is present, and _out queues reply bytes
        /// for Read. _address is the next flash offset for programming.
        /// </summary>
        readonly List<byte> _in = new();
        readonly Queue<byte> _out = new();
        int _address;

        public override void Write(byte[] buffer, int offset, int count)
        {
            _in.AddRange(buffer.AsSpan(offset, count).ToArray());
            while (_in.Count > 0)
            {
                byte op = _in[0];
                // Command lengths in bytes: 0x22 takes 3, and 0x27 takes its length byte plus 3
                // (op, count, data, one trailing byte). For example, 252 data bytes make 255 in
                // total. Until the count byte arrives, int.MaxValue forces a wait. Every other op
                // takes 2.
                int length = op switch { 0x22 => 3, 0x27 when _in.Count > 1 => _in[1] + 3, 0x27 => int.MaxValue, _ => 2 };
                // A partial command stays buffered until a later Write completes it.
                if (_in.Count < length)
                    return;
                var cmd = _in.Take(length).ToArray();
                _in.RemoveRange(0, length);
                Ops.Add(op);
                Answer(op, cmd);
            }
        }

        void Answer(byte op, byte[] cmd)
        {
            switch (op)
            {
                case 0x22:
                    // 0x22 answers by its parameter byte: 1 gives 5, 2 gives the board id, 3 gives
                    // 0, 4 gives the flash size, and anything else gives 0.
                    Reply(cmd[1] switch { 1 => 5, 2 => boardId, 3 => 0, 4 => Flash.Length, _ => 0 });
                    break;
                case 0x23:
                    // Erase fills all of flash with 0xFF and restarts programming at offset 0.
                    Array.Fill(Flash, (byte)0xFF);
                    _address = 0;
                    break;
                case 0x27:
                    // Copies cmd[1] data bytes, starting after the op and count, to the current
                    // address, then advances it.
                    cmd.AsSpan(2, cmd[1]).CopyTo(Flash.AsSpan(_address));
                    _address += cmd[1];
                    break;
                case 0x29:
                    // The CRC covers the whole flash array, including the erased 0xFF tail past
                    // the image.
                    Reply((int)(FlashCrc32.Of(Flash) ^ (CorruptCrc ? 1u : 0u)));
                    break;
            }
            // Every command, whether or not it replied, ends with the two status bytes 0x12, 0x10.
            _out.Enqueue(0x12);
            _out.Enqueue(0x10);
        }

        void Reply(int value)
        {
            var bytes = new byte[4];
            // Reply values go out as 4 little-endian bytes.
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            foreach (var b in bytes) _out.Enqueue(b);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Reading with nothing queued throws TimeoutException instead of blocking or returning
            // 0.
            if (_out.Count == 0)
                throw new TimeoutException();
            int n = 0;
            while (n < count && _out.Count > 0)
                buffer[offset + n++] = _out.Dequeue();
            return n;
        }

        /// <summary>
        /// ReadTimeout is accepted but has no effect, because replies are produced synchronously by
        /// Write.
        /// </summary>
        public override bool CanTimeout => true;
        public override int ReadTimeout { get; set; }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override void Flush() { }
        /// <summary>
        /// The fake is a non-seekable stream, so length and position members throw.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

/// <summary>
/// Tests the relay side of firmware staging: validation of device codes, names, CRCs and endpoints,
/// and how RelayFirmwareClient forms requests and turns replies into results or
/// RelayFirmwareException.
/// </summary>
public class RelayTests
{
    [Fact]
    public void Stage_request_and_endpoint_validate_their_input()
    {
        // Letters, digits and hyphens pass as a device code, while a space fails and 65 characters
        // is too long.
        Assert.True(RelayStageRequest.IsValidDeviceCode("SM-S938N-faef7b4a"));
        Assert.False(RelayStageRequest.IsValidDeviceCode("has space"));
        Assert.False(RelayStageRequest.IsValidDeviceCode(new string('a', 65)));

        var meta = RelayStageRequest.Create("dev_1", "my fw (2).apj", 10, "CBF43926");
        // Each space and parenthesis in "my fw (2).apj" becomes an underscore. The original name
        // is kept, and the sanitised flag is set.
        Assert.Equal("my_fw__2_.apj", meta.Name);
        Assert.True(meta.NameWasSanitized);
        Assert.Equal("my fw (2).apj", meta.OriginalName);
        // The CRC is normalised to lower-case hex.
        Assert.Equal("cbf43926", meta.Crc32);
        Assert.Throws<ArgumentException>(() => RelayStageRequest.Create("bad code", "a.apj", 10, "cbf43926"));
        // A device code with a space or a CRC that is not hex throws ArgumentException.
        Assert.Throws<ArgumentException>(() => RelayStageRequest.Create("dev", "a.apj", 10, "xyz"));

        // A trailing slash is added to the base URI, so relative API paths resolve under /relay/.
        Assert.Equal("https://relay.example/relay/", RelayEndpoint.Create("https://relay.example/relay").BaseUri.ToString());
        Assert.True(RelayEndpoint.TryCreate("http://127.0.0.1:8080/", out _));
        Assert.True(RelayEndpoint.TryCreate("http://localhost/relay/", out _));
        // Plain http is accepted only for loopback hosts, and text without a scheme is rejected.
        Assert.False(RelayEndpoint.TryCreate("http://relay.example/relay/", out _));
        Assert.False(RelayEndpoint.TryCreate("relay.example", out _));
    }

    /// <summary>
    /// Records the last request and its body bytes, read before the canned reply is produced.
    /// </summary>
    sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public HttpRequestMessage? Last;
        public byte[]? Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Last = request;
            Body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync(ct);
            return reply(request);
        }
    }

    static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    static RelayFirmwareClient Client(HttpMessageHandler handler) =>
        new(RelayEndpoint.Create("https://relay.example/relay/"), handler);

    [Fact]
    public async Task Stage_sends_the_image_and_reads_the_answer()
    {
        var handler = new StubHandler(_ => Json(HttpStatusCode.OK,
            "{\"transferId\":\"t-7\",\"controlConnected\":true,\"replaced\":false,\"expiresUtc\":\"2030-01-01T10:00:00Z\"}"));
        var image = new byte[] { 1, 2, 3 };
        var meta = RelayStageRequest.Create("dev-1", "fw.apj", image.Length, ZlibCrc32.Hex(image));
        using var client = Client(handler);

        var staged = await client.StageAsync(meta, image, default);

        Assert.Equal(HttpMethod.Put, handler.Last!.Method);
        // Staging is a PUT to api/firmware/stage under the base URI, with the device code and file
        // name in the query.
        Assert.Equal("https://relay.example/relay/api/firmware/stage?device=dev-1&name=fw.apj", handler.Last.RequestUri!.ToString());
        // The image CRC travels in the X-GcsX-Crc32 header, and the raw image is the body.
        Assert.Equal(ZlibCrc32.Hex(image), handler.Last.Headers.GetValues("X-GcsX-Crc32").Single());
        Assert.Equal(image, handler.Body);
        Assert.Equal(("t-7", true, false), (staged.TransferId, staged.ControlConnected, staged.Replaced));
        // expiresUtc is parsed as a UTC DateTimeOffset.
        Assert.Equal(new DateTimeOffset(2030, 1, 1, 10, 0, 0, TimeSpan.Zero), staged.ExpiresUtc);
    }

    [Fact]
    public async Task Relay_errors_become_RelayFirmwareException()
    {
        var meta = RelayStageRequest.Create("dev-1", "fw.apj", 1, "00000000");
        using (var busy = Client(new StubHandler(_ => Json(HttpStatusCode.Conflict, "{\"code\":\"busy\",\"error\":\"held\"}"))))
        {
            var ex = await Assert.ThrowsAsync<RelayFirmwareException>(() => busy.StageAsync(meta, new byte[1], default));
            // A JSON error reply maps to the HTTP status, the reply's code, and a message
            // containing its error text.
            Assert.Equal((409, "busy"), (ex.HttpStatus, ex.Code));
            Assert.Contains("held", ex.Message);
        }
        using (var down = Client(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.BadGateway))))
            Assert.Equal("http-502", (await Assert.ThrowsAsync<RelayFirmwareException>(() => down.CancelAsync("dev-1", default))).Code);
        using (var gone = Client(new StubHandler(_ => throw new HttpRequestException("refused"))))
            Assert.Equal("unreachable", (await Assert.ThrowsAsync<RelayFirmwareException>(() => gone.GetDeviceStatusAsync("dev-1", default))).Code);

        // An unknown device is an answer, not a failure: the probe shows it as not registered.
        using var unknown = Client(new StubHandler(_ => Json(HttpStatusCode.NotFound, "{\"code\":\"unknown-device\"}")));
        Assert.Null(await unknown.GetDeviceStatusAsync("dev-1", default));
        using var known = Client(new StubHandler(_ => Json(HttpStatusCode.OK,
            "{\"sessions\":[{\"deviceCode\":\"dev-1\",\"controlState\":\"live\",\"firmware\":{\"state\":\"staged\"}}]}")));
        var status = await known.GetDeviceStatusAsync("dev-1", default);
        // A controlState of "live" sets ControlLive, and the firmware state is passed through as
        // text.
        Assert.True(status!.ControlLive);
        Assert.Equal("staged", status.Firmware!.State);
    }
}
