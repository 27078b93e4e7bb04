using System;
using System.Globalization;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// 릴레이 굽기 상태(<see cref="RelayFirmwareStatus"/>) → UI에 그릴 (진행률, 라벨).
/// 진행률은 서버가 실어 보낸 <c>progress</c>(0~1)와 전송 바이트 수를 그대로 쓴다.
/// </summary>
public static class RelayFlashProgress
{
    /// <summary>
    /// <paramref name="fw"/>와 control 연결 여부로부터 (progress, label)을 만든다.
    /// progress가 0~1이면 실제 진행률, -1은 진행률을 모르는 지우기 단계, -2는 진행률 없음.
    /// </summary>
    /// <param name="fw">릴레이가 보고한 펌웨어 상태. 보고가 없으면 null.</param>
    /// <param name="controlConnected">control 연결 여부(릴레이 상태의 controlConnected)</param>
    public static (double Progress, string Text) Describe(RelayFirmwareStatus? fw, bool controlConnected)
    {
        if (fw is null)
            return (-2, controlConnected ? "폰 연결됨 — 펌웨어 대기 중…" : "폰이 아직 릴레이에 접속하지 않았습니다…");

        // A missing state maps to the empty string, so it falls to the default branch and shows
        // empty quotes.
        return (fw.State ?? "") switch
        {
            // 아직 폰이 받지 못함.
            "staged" => (-2, controlConnected ? "릴레이에 저장됨 — 폰에 전송 시작 대기 중…" : "릴레이에 저장됨 — 현장에서 앱을 실행해 주세요 (10분 후 만료)."),

            "offering" when fw.Size is > 0 and { } total && fw.BytesSent is { } sent and >= 0
                => (Math.Clamp((double)sent / total, 0, 1), $"폰으로 전송 중… {sent:N0} / {total:N0} B"),

            "offering" => (-2, "폰으로 전송 중…"),

            "delivered" => (-2, "폰이 이미지를 받고 검증했습니다 — 현장에서 승인해 주세요."),

            // 검증 실패는 끝난 게 아니라 사람 손을 기다리는 일시정지다.
            "flashing" when fw.IsAwaitingHumanRetry
                => (-2, "검증 실패 — 아직 끝난 것이 아닙니다. 보드는 부트로더에 남아 있고, 현장에서 폰의 '다시 쓰기'를 눌러야 진행됩니다." + DetailSuffix(fw)),

            "flashing" => (fw.Progress is { } p ? Math.Clamp(p, 0, 1) : fw.Phase is "erasing" or "erase" ? -1 : -2, PhaseText(fw)),

            "done" => (1, "원격 굽기 완료 — 기체가 정상 부팅하는지 확인하세요."),

            "failed" => (-2, $"실패: {fw.Reason ?? "(사유 없음)"}{(string.IsNullOrWhiteSpace(fw.Error) ? "" : " — " + fw.Error)}"),

            // 미지 상태는 릴레이가 더 새 버전이라는 신호.
            _ => (-2, $"알 수 없는 상태 '{fw.State}' — 릴레이가 더 새 버전일 수 있습니다."),
        };
    }

    /// <summary>굽기 phase 값 → 한국어 라벨.</summary>
    public static string PhaseLabel(string? phase) => phase switch
    {
        "idle" => "대기 중",
        "rebooting" => "부트로더로 재부팅 중",
        "waiting" => "USB 재인식 대기 중",
        "opening" => "부트로더 포트 여는 중",
        "identifying" => "보드 확인 중 (board_id·플래시 크기)",
        "erasing" => "플래시 지우는 중",
        "programming" => "펌웨어 쓰는 중",
        "verifying" => "검증 중",
        "finishing" => "마무리·기체 재부팅 중",
        "done" => "완료",
        "verify_failed" => "검증 실패 — 부트로더에서 사람의 '다시 쓰기' 대기 중",
        "failed" => "실패",
        _ => string.IsNullOrWhiteSpace(phase) ? "진행 중" : phase!,
    };

    /// <summary>
    /// Blank or whitespace-only detail adds nothing, so no dangling dash appears.
    /// </summary>
    private static string DetailSuffix(RelayFirmwareStatus fw) =>
        string.IsNullOrWhiteSpace(fw.Detail) ? "" : " — " + fw.Detail;

    /// <summary>
    /// 굽기 중 라벨 — 「기체에 쓰는 중 [펌웨어 쓰는 중] — 상세」 처럼 phase 라벨과 상세를 붙인다.
    /// </summary>
    private static string PhaseText(RelayFirmwareStatus fw) =>
        $"기체에 쓰는 중 [{PhaseLabel(fw.Phase)}]{DetailSuffix(fw)}";

    /// <summary>
    /// 로그 한 줄 — 상태·phase·바이트 카운터·진행률·상세·사유·오류를 한 줄로 찍는다.
    /// </summary>
    public static string LogLine(RelayFirmwareStatus fw)
    {
        // Each field appears only when it is present, so lines for the same state can differ in
        // length.
        var sb = new System.Text.StringBuilder();
        sb.Append("  state=").Append(fw.State ?? "?");
        if (fw.Phase is not null) sb.Append(" phase=").Append(fw.Phase);
        // N0 here follows the current culture's group separator, while the percentage below is
        // fixed to the invariant culture.
        if (fw.BytesSent is { } sent) sb.Append(" toPhone=").Append(sent.ToString("N0"));
        if (fw.Written is { } wr) sb.Append(" written=").Append(wr.ToString("N0"));
        if (fw.Total is { } tot) sb.Append('/').Append(tot.ToString("N0"));
        // P0 scales by 100 and rounds, so 0.42 prints as "42 %".
        if (fw.Progress is { } p) sb.Append(' ').Append(p.ToString("P0", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(fw.Detail)) sb.Append(" (").Append(fw.Detail).Append(')');
        if (!string.IsNullOrWhiteSpace(fw.Reason)) sb.Append(" reason=").Append(fw.Reason);
        if (!string.IsNullOrWhiteSpace(fw.Error)) sb.Append(" error=").Append(fw.Error);
        return sb.ToString();
    }

    /// <summary>상태 변화가 났는지 가르는 키 — 보고된 모든 필드와 UpdatedUtc를 이어 붙인다.</summary>
    public static string ChangeKey(RelayFirmwareStatus? fw) => fw is null
        ? "(none)"
        : string.Join('|',
            fw.State, fw.Phase, fw.BytesSent, fw.Written, fw.Total, fw.Progress, fw.Detail, fw.Reason, fw.Error,
            fw.UpdatedUtc?.ToString("O", CultureInfo.InvariantCulture));
}
