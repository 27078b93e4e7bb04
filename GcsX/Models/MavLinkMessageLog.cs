using System;

namespace GcsX.Models;

/// <summary>
/// 연동중 기록되는 MAVLink 메시지 로그
/// </summary>
public class MavLinkMessageLog
{
    public byte Severity { get; set; }
    public string SeverityText { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Color is stored as text alongside SeverityText so the view can bind to it directly without
    /// converting Severity.
    /// </summary>
    public string SeverityColor { get; set; } = "";
}
