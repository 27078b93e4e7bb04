namespace GcsX.Services;

/// <summary>
/// Operator-facing text for an MAVFTP -&gt; chunked <c>PARAM_REQUEST_READ</c> fallback.
///
/// Pure by design: no Avalonia, no timers, no clock, no state. <see cref="MessageFor"/> is a total
/// map over <see cref="FtpFallbackReason"/>.
/// </summary>
public static class FtpFallbackNotice
{
    /// <summary>
    /// Severity value that goes with the announcement.
    /// </summary>
    public const byte Severity = 4;

    /// <summary>
    /// Same sentence for every reason: the alternative path still delivers every value.
    /// </summary>
    const string StillComing = "파라미터는 개별 요청으로 계속 받습니다(느림).";

    /// <summary>
    /// The default arm keeps this a total map even for values with no named case.
    /// </summary>
    public static string MessageFor(FtpFallbackReason reason) => reason switch
    {
        FtpFallbackReason.InitFailed =>
            "[MAVFTP] 사용 불가 — 기체가 MAVFTP 초기화 실패를 보고했습니다. " + StillComing
          + " 계속 반복되면 기체에서 MAVFTP를 끄는 파라미터(예: BRD_OPTIONS)를 확인하세요.",
        FtpFallbackReason.NoPackedParamFile =>
            "[MAVFTP] 사용 불가 — 이 기체는 파라미터 파일(@PARAM/param.pck)을 제공하지 않습니다. "
          + StillComing,
        FtpFallbackReason.Nak =>
            "[MAVFTP] 사용 불가 — 기체가 파라미터 파일 열기를 일시적으로 거부했습니다. " + StillComing
          + " 다시 연결하면 정상적으로 동작할 수 있습니다.",
        FtpFallbackReason.NoAnswer =>
            "[MAVFTP] 사용 불가 — 기체가 MAVFTP 요청에 응답하지 않습니다. " + StillComing
          + " 통신 링크 상태와 펌웨어의 MAVFTP 지원 여부를 확인하세요.",
        FtpFallbackReason.NotAttempted =>
            "[MAVFTP] 사용 안 함 — 이번 연결에서 이미 미지원으로 확인되어 다시 시도하지 않습니다. "
          + StillComing,
        FtpFallbackReason.TransferFailed =>
            "[MAVFTP] 전송 실패 — 파라미터 파일을 끝까지 받지 못했습니다. " + StillComing,
        _ =>
            "[MAVFTP] 사용 불가 — 알 수 없는 이유로 MAVFTP를 사용하지 못했습니다. " + StillComing,
    };
}

/// <summary>
/// The &quot;only the first time&quot; half of the one-time-per-connection rule.
///
/// The latch IS the announcement: the caller calls <see cref="TryTake"/> only when the
/// outcome really fell back and emits the event only when it returns true.
/// </summary>
public sealed class FtpFallbackAnnouncer
{
    /// <summary>
    /// An int, not a bool, so Interlocked.Exchange can flip it atomically.
    /// </summary>
    int _announced;                 // 0 = none taken yet, 1 = taken

    /// <summary>
    /// Atomically take the first chance to announce. Exactly one caller &quot;wins&quot; per latch: the
    /// first to call returns true with the message; every later caller returns false.
    /// </summary>
    public bool TryTake(FtpFallbackReason reason, out string message)
    {
        // Exchange sets 1 and returns the previous value in one step, so only the caller that saw
        // 0 wins.
        if (System.Threading.Interlocked.Exchange(ref _announced, 1) != 0)
        {
            // Losers get an empty string, never null, so the out parameter is always assigned.
            message = string.Empty;
            return false;
        }
        message = FtpFallbackNotice.MessageFor(reason);
        return true;
    }

    /// <summary>
    /// Re-arm for the next connection.
    /// </summary>
    public void Reset() => System.Threading.Interlocked.Exchange(ref _announced, 0);
}
