namespace GcsX.Services;

/// <summary>MAVLink FTP opcodes (payload byte 3 of FILE_TRANSFER_PROTOCOL), as the FTP client sends and
/// compares them.</summary>
public static class FtpOpCode
{
    public const byte RESET_SESSIONS = 2;
    public const byte OPEN_FILE_RO = 4;
    public const byte READ_FILE = 5;
    public const byte BURST_READ_FILE = 15;
    public const byte ACK = 128;
}
