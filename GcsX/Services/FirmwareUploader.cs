using System.Buffers.Binary;
using System.IO.Ports;
using GcsX.Utils;

namespace GcsX.Services;

/// <summary>
/// Writes an .apj image through the PX4/ArduPilot serial bootloader. Every command is an opcode,
/// its arguments and EOC; the bootloader answers with the command's data, then INSYNC and a status
/// (OK, FAILED or INVALID). A flash runs GET_SYNC, GET_DEVICE (bootloader revision, board id,
/// board revision, flash size), CHIP_ERASE, PROG_MULTI per chunk, GET_CRC and REBOOT.
/// </summary>
public sealed class FirmwareUploader
{
    const byte OK = 0x10, FAILED = 0x11, INSYNC = 0x12, INVALID = 0x13, EOC = 0x20;
    const byte GET_SYNC = 0x21, GET_DEVICE = 0x22, CHIP_ERASE = 0x23, PROG_MULTI = 0x27, GET_CRC = 0x29, REBOOT = 0x30;
    const byte INFO_BL_REV = 1, INFO_BOARD_ID = 2, INFO_BOARD_REV = 3, INFO_FLASH_SIZE = 4;

    /// <summary>Largest PROG_MULTI payload; a multiple of 4, as the bootloader writes words.</summary>
    const int ProgMultiMax = 252;
    const int DefaultBaud = 115200;
    const int ReplyTimeoutMs = 1000;
    const int EraseTimeoutMs = 30000;
    const int CrcTimeoutMs = 10000;
    const int SearchProbeMs = 300;
    static readonly TimeSpan WaitForBootloader = TimeSpan.FromMinutes(2);

    readonly Func<string, int, Stream> _open;
    readonly Func<string[]> _listPorts;

    public FirmwareUploader() : this(OpenSerial, PortNames) { }

    /// <summary>
    /// The system's serial ports, then the names in the GCSX_SERIAL_PORTS environment setting
    /// (separated like PATH), e.g. pseudo-terminals, which the system never lists.
    /// </summary>
    public static string[] PortNames() => [.. SerialPort.GetPortNames(),
        .. (Environment.GetEnvironmentVariable("GCSX_SERIAL_PORTS") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)];

    /// <summary>Ports are opened through <paramref name="open"/> (name, baud) and listed through <paramref name="listPorts"/>.</summary>
    public FirmwareUploader(Func<string, int, Stream> open, Func<string[]> listPorts)
    {
        _open = open;
        _listPorts = listPorts;
    }

    /// <summary>True once the bootloader's CRC over the whole flash matched the image of the last flash.</summary>
    public bool CrcVerified { get; private set; }

    /// <summary>
    /// The port on which a bootloader answers GET_SYNC within <paramref name="timeoutMs"/>: only
    /// <paramref name="port"/> when one is named, otherwise the likely serial ports. Null when none answers.
    /// </summary>
    public static string? ProbeBootloader(string? port, int timeoutMs)
    {
        var names = port != null ? new List<string> { port } : SearchOrder(SelectCandidates(PortNames(), null, null));
        foreach (var name in names)
        {
            using var s = TryOpenBootloader(OpenSerial, name, DefaultBaud, timeoutMs);
            if (s != null)
                return name;
        }
        return null;
    }

    /// <summary>Refuses firmware files this uploader cannot write completely over USB.</summary>
    public static void EnsureFlashableOverUsb(ApjFirmware firmware)
    {
        if (firmware.Image.Length == 0)
            throw new InvalidDataException("The .apj holds an empty image.");
        if (firmware.HasExternalFlashImage)
            throw new NotSupportedException("The .apj also carries an external-flash image, which this uploader does not write; the board would not boot from the internal part alone.");
    }

    /// <summary>
    /// Waits for the bootloader (ports that appeared since <paramref name="portsBeforeReboot"/> and
    /// <paramref name="port"/> first), checks the board id, erases, programs and verifies the image
    /// of the .apj at <paramref name="path"/>, then reboots the board when asked. Progress reports
    /// -2 while waiting for the bootloader, -1 while erasing, then 0..1. Returns false when the
    /// image is written but the REBOOT command could not be sent.
    /// </summary>
    /// <exception cref="BoardIdMismatchException">The board is not the one the firmware is for,
    /// and <paramref name="boardIdMismatch"/> does not allow it; the board stays in its bootloader.</exception>
    public Task<bool> FlashAsync(string path, string? port, int baud, bool rebootToFirmware, bool boardIdMismatch,
        IProgress<double> progress, Action<string> log, CancellationToken ct, string[]? portsBeforeReboot)
    {
        var firmware = ApjFirmware.Load(path);
        EnsureFlashableOverUsb(firmware);
        CrcVerified = false;
        return Task.Run(() =>
        {
            progress.Report(-2);
            var (name, s) = FindBootloader(port, baud, portsBeforeReboot, log, ct);
            using (s)
            // Disposing the port is the only way to break a read that waits for the erase to end.
            using (ct.Register(s.Dispose))
            {
                try
                {
                    return Flash(s, name, firmware, rebootToFirmware, boardIdMismatch, progress, log, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException && ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException(ct);
                }
            }
        }, ct);
    }

    bool Flash(Stream s, string name, ApjFirmware firmware, bool rebootToFirmware, bool boardIdMismatch,
        IProgress<double> progress, Action<string> log, CancellationToken ct)
    {
        int blRev = Info(s, INFO_BL_REV);
        int boardId = Info(s, INFO_BOARD_ID);
        int boardRev = Info(s, INFO_BOARD_REV);
        int flashSize = Info(s, INFO_FLASH_SIZE);
        log($"Bootloader on {name}: bl_rev={blRev}, board_id={boardId}, board_rev={boardRev}, flash={flashSize:N0} B");
        if (blRev < 2)
            throw new NotSupportedException($"Bootloader revision {blRev} is too old to flash.");
        if (boardId != firmware.BoardId)
        {
            if (!boardIdMismatch)
                throw new BoardIdMismatchException(firmware.BoardId, boardId);
            log($"Board id mismatch accepted: writing board_id {firmware.BoardId} firmware to board {boardId}.");
        }

        // The bootloader writes 32-bit words, so the image is padded with erased bytes.
        var image = new byte[(firmware.Image.Length + 3) & ~3];
        firmware.Image.CopyTo(image, 0);
        image.AsSpan(firmware.Image.Length).Fill(0xFF);
        if (image.Length > flashSize)
            throw new InvalidOperationException($"The image ({image.Length:N0} B) does not fit the board's flash ({flashSize:N0} B).");

        ct.ThrowIfCancellationRequested();
        log("Erasing flash…");
        progress.Report(-1);
        Command(s, EraseTimeoutMs, CHIP_ERASE);

        log($"Programming {image.Length:N0} bytes…");
        var chunk = new byte[ProgMultiMax + 1];
        int lastPercent = -1;
        for (int offset = 0; offset < image.Length; offset += ProgMultiMax)
        {
            ct.ThrowIfCancellationRequested();
            int n = Math.Min(ProgMultiMax, image.Length - offset);
            chunk[0] = (byte)n;
            image.AsSpan(offset, n).CopyTo(chunk.AsSpan(1));
            Command(s, ReplyTimeoutMs, PROG_MULTI, chunk.AsSpan(0, n + 1));
            // One report per percent keeps the UI thread from a flood of posts.
            int percent = (int)((offset + n) * 100L / image.Length);
            if (percent != lastPercent)
            {
                lastPercent = percent;
                progress.Report((double)(offset + n) / image.Length);
            }
        }

        if (blRev >= 3)
        {
            var reply = new byte[4];
            Command(s, CrcTimeoutMs, GET_CRC, default, reply);
            uint board = BinaryPrimitives.ReadUInt32LittleEndian(reply);
            uint expected = FlashCrc32.Expected(image, flashSize);
            if (board != expected)
                throw new IOException($"CRC mismatch after programming: board 0x{board:X8}, expected 0x{expected:X8}.");
            CrcVerified = true;
            log($"CRC verified (0x{board:X8}).");
        }
        else
        {
            log($"Bootloader revision {blRev} cannot report a CRC; the write was not verified.");
        }

        if (!rebootToFirmware)
            return true;
        try
        {
            Send(s, REBOOT, default);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
        {
            log("REBOOT could not be sent: " + ex.Message);
            return false;
        }
        // The board may reset before its answer leaves, so a missing reply is no failure.
        try { ReadReply(s, ReplyTimeoutMs, REBOOT, default); } catch (Exception) { }
        log("Rebooting into the new firmware.");
        return true;
    }

    /// <summary>Lists the ports until a bootloader answers on one of them; the port is returned open.</summary>
    (string Name, Stream Port) FindBootloader(string? port, int baud, string[]? portsBeforeReboot, Action<string> log, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + WaitForBootloader;
        string? lastListing = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var selection = SelectCandidates(_listPorts(), port, portsBeforeReboot);
            var listing = $"Bootloader search: {string.Join(", ", selection.Candidates)}; fallback: {string.Join(", ", selection.UnknownFallback)}; skipped: {string.Join(", ", selection.Skipped)}";
            if (listing != lastListing)
                log(lastListing = listing);
            foreach (var name in SearchOrder(selection))
            {
                ct.ThrowIfCancellationRequested();
                var s = TryOpenBootloader(_open, name, baud, SearchProbeMs);
                if (s != null)
                    return (name, s);
            }
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"No bootloader answered within {WaitForBootloader.TotalMinutes:F0} minutes. Re-plug the board's USB cable and try again.");
            ct.WaitHandle.WaitOne(500);
        }
    }

    /// <summary>
    /// Sorts the serial ports for the bootloader search: ports that appeared since the reboot
    /// request, the named port and USB CDC ports (where the bootloader enumerates) are candidates;
    /// built-in UARTs and Bluetooth ports are skipped; anything else is tried after the candidates.
    /// </summary>
    static FlashCandidateSelection SelectCandidates(IEnumerable<string> ports, string? preferred, string[]? portsBeforeReboot)
    {
        var selection = new FlashCandidateSelection();
        var all = ports.Distinct().ToList();
        if (portsBeforeReboot != null)
            selection.Candidates.AddRange(all.Where(p => !portsBeforeReboot.Contains(p)));
        if (preferred != null && !selection.Candidates.Contains(preferred))
            selection.Candidates.Add(preferred);
        foreach (var p in all.Where(p => !selection.Candidates.Contains(p)))
        {
            var name = Path.GetFileName(p);
            if (name.StartsWith("ttyACM", StringComparison.Ordinal) || name.StartsWith("cu.usbmodem", StringComparison.Ordinal))
                selection.Candidates.Add(p);
            else if (name.StartsWith("ttyS", StringComparison.Ordinal) || name.StartsWith("rfcomm", StringComparison.Ordinal)
                     || name.StartsWith("tty.", StringComparison.Ordinal) || name.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase))
                selection.Skipped.Add(p);
            else
                selection.UnknownFallback.Add(p);
        }
        return selection;
    }

    static List<string> SearchOrder(FlashCandidateSelection selection) =>
        selection.Candidates.Concat(selection.UnknownFallback).ToList();

    /// <summary>Opens the port and syncs with a bootloader on it; null (port closed) when none answers.</summary>
    static Stream? TryOpenBootloader(Func<string, int, Stream> open, string name, int baud, int timeoutMs)
    {
        Stream s;
        try { s = open(name, baud); }
        catch (Exception) { return null; } // busy, gone or not a serial port
        // Three tries: stale bytes on a freshly opened port can spoil the first answer.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                Command(s, Math.Max(50, timeoutMs / 3), GET_SYNC);
                return s;
            }
            catch (Exception ex) when (ex is TimeoutException or InvalidDataException) { }
            catch (Exception) { break; }
        }
        s.Dispose();
        return null;
    }

    static int Info(Stream s, byte param)
    {
        var value = new byte[4];
        Command(s, ReplyTimeoutMs, GET_DEVICE, new[] { param }, value);
        return BinaryPrimitives.ReadInt32LittleEndian(value);
    }

    static void Command(Stream s, int timeoutMs, byte op, ReadOnlySpan<byte> args = default, Span<byte> reply = default)
    {
        Send(s, op, args);
        ReadReply(s, timeoutMs, op, reply);
    }

    static void Send(Stream s, byte op, ReadOnlySpan<byte> args)
    {
        var message = new byte[args.Length + 2];
        message[0] = op;
        args.CopyTo(message.AsSpan(1));
        message[^1] = EOC;
        s.Write(message, 0, message.Length);
        s.Flush();
    }

    /// <summary>Reads the command's data into <paramref name="reply"/>, then INSYNC and the status.</summary>
    static void ReadReply(Stream s, int timeoutMs, byte op, Span<byte> reply)
    {
        Read(s, reply, timeoutMs);
        Span<byte> status = stackalloc byte[2];
        Read(s, status, timeoutMs);
        if (status[0] != INSYNC)
            throw new InvalidDataException($"Bootloader out of sync after command 0x{op:X2} (got 0x{status[0]:X2}).");
        if (status[1] == INVALID)
            throw new InvalidDataException($"Bootloader reports INVALID OPERATION for command 0x{op:X2}.");
        if (status[1] == FAILED)
            throw new IOException($"Bootloader reports OPERATION FAILED for command 0x{op:X2}.");
        if (status[1] != OK)
            throw new InvalidDataException($"Bootloader sent status 0x{status[1]:X2} for command 0x{op:X2}.");
    }

    static void Read(Stream s, Span<byte> buffer, int timeoutMs)
    {
        if (s.CanTimeout)
            s.ReadTimeout = timeoutMs;
        for (int got = 0; got < buffer.Length;)
        {
            int n = s.Read(buffer[got..]);
            if (n == 0)
                throw new EndOfStreamException("The serial port closed.");
            got += n;
        }
    }

    static Stream OpenSerial(string name, int baud)
    {
        var port = new SerialPort(name, baud) { ReadTimeout = ReplyTimeoutMs, WriteTimeout = 2000 };
        port.Open();
        port.DiscardInBuffer();
        return port.BaseStream;
    }
}
