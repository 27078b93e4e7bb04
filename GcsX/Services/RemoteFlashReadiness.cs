using System.Globalization;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// A pure decision about whether the current inputs allow sending firmware *remotely*
/// through the phone relay — the single source of truth shared by
/// <c>UploadFirmwareImage</c>'s hard guards and their disabled-reason status text.
///
/// The airframe must not be armed and its battery must be disconnected before a
/// remote flash; the phone re-checks both on its side.
///
/// Deliberately a pure function of plain inputs so the guard logic can be unit
/// tested without a ViewModel.
/// </summary>
public static class RemoteFlashReadiness
{
    /// <summary>Smallest cell voltage that still counts as a battery being present.</summary>
    public const double BatteryDetectedVolts = 0.5;

    /// <summary>Largest firmware image the phone accepts (4 MiB).</summary>
    private const long PhoneMaxImageBytes = 4194304;

    // ---- Disabled-reason strings -------------------------------------------------

    public const string BlockedRemoteFlashRunning =
        "원격 굽기가 이미 진행 중입니다 — 끝나거나 취소한 뒤에 다시 보낼 수 있습니다.";

    public const string BlockedLocalFlashRunning =
        "USB 굽기가 진행 중입니다 — 그것이 끝난 뒤에 원격으로 보낼 수 있습니다.";

    public const string BlockedDownloading =
        "펌웨어를 내려받는 중입니다 — 다운로드가 끝나면 활성화됩니다.";

    public const string BlockedArmed =
        "기체에 시동이 걸려 있습니다 — 비행 중이거나 시동 상태인 기체에는 펌웨어를 보내지 않습니다. 착륙해 시동을 끈 뒤에 보내세요.";

    public const string BlockedNoFirmware =
        "보낼 펌웨어가 없습니다 — 'Browse…' 로 .apj 를 고르거나, 위 온라인 목록에서 'Download' 로 내려받으세요. FIRMWARE FILE 에 있는 파일이 그대로 전송됩니다.";

    public const string BlockedNoDeviceCode =
        "기기 코드가 비어 있습니다 — 모니터링 페이지에 표시된 코드를 입력하세요 (예: SM-S938N-faef7b4a).";

    public const string BlockedBadDeviceCode =
        "기기 코드 형식이 올바르지 않습니다 — 영문/숫자/밑줄/하이픈 1~64자여야 합니다 (예: SM-S938N-faef7b4a).";

    /// <summary>
    /// A relay address that is not a fully-qualified <c>https://</c> URL
    /// (<c>http://</c> only for localhost test relays).
    /// </summary>
    public const string BlockedBadRelayUrl =
        "릴레이 주소가 올바르지 않습니다 — https:// 로 시작하는 전체 주소여야 합니다 (http:// 는 localhost/127.0.0.1 시험용 릴레이에만 허용 — 토큰과 펌웨어 이미지가 암호화 없이 가기 때문입니다).";

    // ---- Waiting-for reasons -----------------------------------------------------

    public const string WaitingPhoneStatusUnknown =
        "폰 상태를 아직 확인하지 못했습니다 — 릴레이에 조회 중입니다.";

    public const string WaitingDeviceNotRegistered =
        "릴레이가 이 기기 코드를 모릅니다 — 그 폰이 한 번은 릴레이에 접속해야 원격 굽기를 받을 수 있습니다.";

    public const string WaitingPhoneNotOnControlChannel =
        "폰이 릴레이 제어 채널에 없습니다 — 현장에서 GCS Mate 를 실행해 주세요. 지금 보내 두면 릴레이에서 10분간 기다립니다.";

    public const string WaitingArmed =
        "기체에 시동이 걸려 있습니다 — 폰이 거부합니다. 시동을 끄세요.";

    public const string WaitingNoTelemetry =
        "기체 텔레메트리가 없어 시동·배터리 상태를 여기서 확인할 수 없습니다 — 현장의 폰이 다시 확인하고 거부합니다.";

    /// <summary>
    /// Shown while a remote flash is in flight, i.e. while telemetry is *expected* to
    /// be absent: once the FC reboots into the bootloader, MAVLink stops until it
    /// reboots into the new firmware.
    /// </summary>
    public const string ExpectedTelemetryGap =
        "원격 굽기 중에는 기체 텔레메트리가 끊깁니다 — 고장이 아니라 정상입니다. 기체가 부트로더로 재부팅되면 MAVLink 는 굽는 동안(수 분) 나오지 않습니다. 그동안에도 릴레이 TCP 연결은 끊지 않고 유지하며, 진행 상태는 폰이 릴레이에 보고하는 값으로 계속 표시됩니다. 굽기가 끝나면 기체가 새 펌웨어로 재부팅하고 텔레메트리는 저절로 돌아옵니다 — 다시 연결할 필요 없습니다. 그때까지 케이블을 뽑거나 전원을 내리지 마세요.";

    /// <summary>
    /// Blocker for an image larger than the phone accepts.  The message carries the
    /// file's size and the limit, and says what the operator can do next (check the
    /// file, or flash over USB).
    /// </summary>
    public static string BlockedOversizeForPhone(string name, long bytes)
    {
        // A blank or whitespace name falls back to a generic label, so the null-forgiving pass
        // from Blocker never prints an empty file name.
        var fileLabel = string.IsNullOrWhiteSpace(name) ? "선택한 .apj" : name.Trim();
        // Divides by 1 MiB, not 1 MB, to match the 4 MiB limit in the text: 5,242,880 bytes shows
        // as 5.00 MB.
        var mb = bytes / 1048576d;
        return string.Format(CultureInfo.InvariantCulture,
            "{0} 는 {1:F2} MB ({2:N0} B) 로, 폰이 받을 수 있는 상한 4 MiB ({3:N0} B) 를 넘습니다 — GCS Mate 가 거부하므로 보내지 않습니다. 이 보드용 .apj 가 맞는지 확인하세요 (정상적인 ArduPilot .apj 는 1~2 MB 입니다). USB 로는 이 파일도 그대로 구울 수 있습니다.",
            fileLabel, mb, bytes, PhoneMaxImageBytes);
    }

    /// <summary>
    /// Only reached with telemetry present and volts above BatteryDetectedVolts, so the value shown
    /// is at least 0.5 V.
    /// </summary>
    public static string WaitingBatteryConnected(double volts) =>
        string.Format(CultureInfo.InvariantCulture,
            "배터리 전압이 감지됩니다 ({0:F1} V) — 폰은 배터리를 뽑은 상태에서만 굽습니다. 배터리를 분리하세요.",
            volts);

    // ---- The two decisions -------------------------------------------------------

    /// <summary>
    /// Local-only conditions for staging a remote flash.
    /// </summary>
    public readonly record struct Inputs
    {
        public bool IsRemoteFlashing { get; init; }
        public bool IsLocalFlashing { get; init; }
        public bool IsDownloading { get; init; }
        public bool HasFirmwareFile { get; init; }
        public string? PendingUploadName { get; init; }
        public long PendingUploadBytes { get; init; }
        public string? DeviceCode { get; init; }
        public string? RelayBaseUrl { get; init; }
        public bool IsVehicleArmed { get; init; }
    }

    /// <summary>
    /// <c>null</c> when the selected image can be staged (the phone still re-checks
    /// everything on its side — this is only the operator-facing gate).  Otherwise the
    /// disabled reason to show; <see cref="BlockedNoFirmware"/> / <see cref="BlockedNoDeviceCode"/>
    /// are the states that say check something else, the rest say this action is
    /// off-limits right now, and <see cref="BlockedRemoteFlashRunning"/> says this one is
    /// already underway and only cancelling it can change that.
    /// </summary>
    public static string? Blocker(in Inputs i)
    {
        // Order sets which single reason the operator sees: a running remote flash outranks every
        // other state, because only cancelling it can change the outcome.
        if (i.IsRemoteFlashing) return BlockedRemoteFlashRunning;
        if (i.IsLocalFlashing) return BlockedLocalFlashRunning;
        if (i.IsDownloading) return BlockedDownloading;
        // Armed is checked before file and identity problems, so an armed airframe is reported
        // even when nothing else is set up yet.
        if (i.IsVehicleArmed) return BlockedArmed;
        // PendingUploadName and PendingUploadBytes are only read after this, so they may hold
        // stale values while no file is selected.
        if (!i.HasFirmwareFile) return BlockedNoFirmware;

        // Check the actual bytes before identity or relay-address reasons: an image
        // the phone will refuse on receipt is blocked regardless of the rest.
        if (i.PendingUploadBytes > PhoneMaxImageBytes)
            return BlockedOversizeForPhone(i.PendingUploadName!, i.PendingUploadBytes);

        // A null or whitespace-only code collapses to empty and gets the "empty" message rather
        // than the "bad format" one.
        var code = i.DeviceCode?.Trim() ?? "";
        if (code.Length == 0) return BlockedNoDeviceCode;
        if (!RelayStageRequest.IsValidDeviceCode(code)) return BlockedBadDeviceCode;

        // Only success matters here; the created endpoint is discarded and rebuilt wherever it is
        // used.
        if (!RelayEndpoint.TryCreate(i.RelayBaseUrl, out _)) return BlockedBadRelayUrl;

        // Null means only the local gate passes; WaitingFor may still list remote conditions.
        return null;
    }

    public static string WaitingProbeFailed(string error) =>
        "폰 상태를 확인할 수 없습니다 — " + error;

    /// <summary>
    /// Why staging cannot run yet, given an up-to-date phone-status probe and the
    /// airframe's armed state.  An empty sequence means every remote condition holds.
    /// </summary>
    public readonly record struct RemoteConditions
    {
        public bool PhoneStatusKnown { get; init; }
        public bool DeviceRegistered { get; init; }
        public bool PhoneOnControlChannel { get; init; }
        public string? ProbeError { get; init; }
        public bool HasTelemetry { get; init; }
        public bool IsArmed { get; init; }
        public double BatteryVolts { get; init; }
        public bool IsRemoteFlashing { get; init; }
    }

    /// <summary>
    /// Unlike Blocker, this collects every unmet condition, so several lines can show at once. The
    /// order is the flash notice, then one phone-status line, then telemetry-derived lines.
    /// </summary>
    public static IReadOnlyList<string> WaitingFor(in RemoteConditions c)
    {
        var r = new List<string>();

        // While a flash is actually running, telemetry absence is expected — say that
        // *first*, so a missing-telemetry state is not read as a fault.
        if (c.IsRemoteFlashing) r.Add(ExpectedTelemetryGap);

        // The phone-status checks form a chain and report only the first failure. A probe error
        // outranks the rest, because the other flags come from that same probe.
        if (!string.IsNullOrWhiteSpace(c.ProbeError))
            r.Add(WaitingProbeFailed(c.ProbeError.Trim()));
        else if (!c.PhoneStatusKnown)
            r.Add(WaitingPhoneStatusUnknown);
        else if (!c.DeviceRegistered)
            r.Add(WaitingDeviceNotRegistered);
        else if (!c.PhoneOnControlChannel)
            r.Add(WaitingPhoneNotOnControlChannel);

        if (!c.HasTelemetry)
        {
            // During a flash the ExpectedTelemetryGap line above already covers missing
            // telemetry; only report it when no flash is running, where it means the
            // arming/battery state is unconfirmed.
            if (!c.IsRemoteFlashing) r.Add(WaitingNoTelemetry);
        }
        else
        {
            // Armed and battery are independent, so both lines can appear together.
            if (c.IsArmed) r.Add(WaitingArmed);
            // Strictly greater: exactly 0.5 V counts as no battery.
            if (c.BatteryVolts > BatteryDetectedVolts) r.Add(WaitingBatteryConnected(c.BatteryVolts));
        }

        return r;
    }
}
