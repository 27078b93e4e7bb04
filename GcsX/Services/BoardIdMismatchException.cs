namespace GcsX.Services;

/// <summary>
/// Thrown when the firmware's board_id does not match the connected board.
/// </summary>
public sealed class BoardIdMismatchException : System.InvalidOperationException
{
    public int FirmwareBoardId { get; }
    public int BoardId { get; }

    /// <summary>
    /// Both ids are kept as properties so a handler can report the mismatch without parsing the
    /// message text.
    /// </summary>
    public BoardIdMismatchException(int firmwareBoardId, int boardId)
        : base($"Firmware board_id {firmwareBoardId} does not match connected board {boardId}. Aborting.")
    {
        FirmwareBoardId = firmwareBoardId;
        BoardId = boardId;
    }
}
