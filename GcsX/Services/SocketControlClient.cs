using System.Net.Sockets;
using System.Text.Json;

namespace GcsX.Services;

/// <summary>
/// 컨트롤 채널 연결 설정.
/// </summary>
public sealed record ControlConnectionSettings(
    string Type,
    string? Host,
    int? Port,
    string? ComPort,
    int? Baud);

/// <summary>한 전송 채널의 인증 상태.</summary>
public sealed class ControlSession
{
    /// <summary>
    /// Tracks authentication for one transport channel only; another channel has its own session
    /// and state.
    /// </summary>
    public bool Authenticated { get; set; }
}

/// <summary>응답 한 건(json)과 세션을 닫을지 여부.</summary>
public readonly record struct ControlReply(string Json, bool Close);
