/*
 * Turns a non-2xx relay reply into an exception that carries the HTTP status, a short code callers
 * can switch on, and a Korean explanation for the user. FromResponse normalizes the code, picks
 * the explanation by code and falls back to the status only when no known code matched. It then
 * appends the relay's own error text and passes all three to the constructor, so Code and Message
 * stay consistent.
 */
namespace GcsX.Models
{
    /// <summary>
    /// A relay answer that is not 2xx, already translated.
    /// </summary>
    public sealed class RelayFirmwareException : System.Exception
    {
        /// <summary>The HTTP status actually returned.</summary>
        public int HttpStatus { get; }

        /// <summary>
        /// <c>busy</c>, <c>too-large</c>, … — or, when the
        /// relay never said, <c>http-{status}</c> so the caller still has something
        /// stable to switch on.
        /// </summary>
        public string Code { get; }

        /// <summary>
        /// Stores status and code exactly as given, without checking them; only FromResponse
        /// guarantees a non-blank Code.
        /// </summary>
        public RelayFirmwareException(int httpStatus, string code, string message, System.Exception? inner = null)
            : base(message, inner)
        {
            HttpStatus = httpStatus;
            Code = code;
        }

        /// <summary>
        /// Build the exception for a non-2xx reply. <paramref name="deviceCode"/> is
        /// the device code the request was about.
        /// </summary>
        public static RelayFirmwareException FromResponse(int status, string? code, string? serverError, string? deviceCode)
        {
            // A null, empty or whitespace code becomes, for status 503, "http-503"; otherwise
            // surrounding whitespace is trimmed so " busy " still matches the busy arm below.
            string normalized = string.IsNullOrWhiteSpace(code) ? $"http-{status}" : code.Trim();
            // Named codes are tested before the status guards, so a 500 reply with code "busy"
            // gets the busy text, not the server-error text. The status arms only see unmatched
            // codes, including the synthesized http-NNN. Only the unknown-device text embeds
            // deviceCode, and a null deviceCode concatenates as empty.
            string why = normalized switch
            {
                "no-admin-header" =>
                    "릴레이가 X-GcsX-Admin 헤더를 받지 못했습니다. GCS X 내부 오류이거나 중간의 프록시가 헤더를 지웠습니다.",
                "bad-name" =>
                    "릴레이가 펌웨어 파일 이름을 거부했습니다. 영문/숫자/. _ + - 만 쓸 수 있습니다.",
                "bad-crc" =>
                    "릴레이가 CRC 헤더 형식을 거부했습니다. GCS X 내부 오류입니다 (버그 신고 대상).",
                "unknown-device" =>
                    "릴레이에 '" + deviceCode + "' 기기가 등록되어 있지 않습니다. 그 폰이 최소 한 번은 릴레이에 접속해야 포트가 배정되고 원격 굽기를 받을 수 있습니다. 현장에 앱을 한 번 실행해 달라고 하거나, 모니터링 페이지에서 기기 코드를 다시 확인하세요.",
                "busy" =>
                    "그 기기는 이미 승인 대기 중이거나 굽는 중입니다. 릴레이는 기기당 하나만 들고 있습니다 — 폰에서 먼저 거절하거나 진행 중인 작업이 끝날 때까지 기다리세요. 기체에 쓰는 중을 끊는 것이 가장 나쁩니다.",
                "no-length" =>
                    "Content-Length 없이 전송되었습니다 (chunked 인코딩은 지원하지 않습니다). GCS X 내부 오류이거나 중간 프록시가 요청을 다시 인코딩했습니다.",
                "too-large" =>
                    "펌웨어가 4 MiB 상한을 넘습니다. 이 보드용 .apj 가 맞는지 확인하세요.",
                "checksum" =>
                    "업로드가 전송 중 손상되었습니다 — 릴레이는 아무것도 저장하지 않았습니다. 그대로 다시 시도하세요. 반복되면 네트워크(LTE/프록시)를 의심하세요.",
                "short-body" =>
                    "본문이 Content-Length 보다 짧게 끊겼습니다 — 릴레이는 아무것도 저장하지 않았습니다. 연결이 중간에 끊긴 것이므로 그대로 다시 시도하세요.",
                "unavailable" =>
                    "릴레이가 스테이징 디렉터리를 쓸 수 없습니다. 서버 문제입니다 — /var/lib/gcsx-relay 권한과 디스크 상태를 확인해야 합니다.",
                "write-failed" =>
                    "릴레이가 디스크에 쓰지 못했습니다. 서버 디스크가 가득 찼거나 고장입니다.",
                "no-space" =>
                    "릴레이의 전체 스테이징 합계(64 MiB)를 넘었습니다. 다른 기기의 대기 중인 펌웨어가 만료(10분)되기를 기다리거나 모니터링 페이지에서 취소하세요.",
                "cannot-cancel" =>
                    "취소할 것이 없습니다 — 대기 중인 이미지가 없거나, 이미 폰이 받아 간 상태입니다. 폰이 받아 간 뒤에는 릴레이에 사본이 없으므로 폰에서 거절해야 합니다.",
                "no-token" or "bad-token" or "unauthorized" =>
                    "릴레이가 펌웨어 토큰을 거부했습니다. 토큰은 GCS X 에 컴파일되어 들어가므로, GCS X 와 릴레이의 버전이 서로 다릅니다 — 둘 다 최신으로 올리세요. 입력할 사용자/비밀번호는 없습니다.",
                "no-device" =>
                    "기기 코드 없이 상태를 조회했습니다. GCS X 내부 오류입니다 (버그 신고 대상).",
                _ when status >= 500 =>
                    "릴레이 서버 오류입니다. 잠시 후 다시 시도하고, 계속되면 서버 로그를 확인하세요.",
                _ when status == 401 || status == 403 =>
                    "릴레이가 요청을 인증하지 않았습니다. 이 경로에는 입력할 사용자/비밀번호가 없고 토큰은 GCS X 에 컴파일되어 들어가므로, 릴레이가 원격 펌웨어 기능이 없는 예전 버전이거나 그 앞단(nginx)이 /firmware/ 를 아직 열어 주지 않은 것입니다.",
                _ when status == 404 =>
                    "릴레이에서 이 경로를 찾을 수 없습니다. 릴레이가 원격 펌웨어 기능이 없는 예전 버전일 수 있습니다.",
                _ =>
                    "릴레이가 요청을 거부했습니다."
            };

            // The relay's raw error is trimmed, parenthesized and kept after the translated text
            // so both reach the user; a blank serverError adds nothing.
            string tail = string.IsNullOrWhiteSpace(serverError)
                ? ""
                : " (릴레이: " + serverError.Trim() + ")";

            // Message leads with the bracketed status and code: status 413 with code too-large
            // gives "[413 too-large] " then the explanation and any relay suffix. No inner
            // exception is attached on this path.
            return new RelayFirmwareException(status, normalized, $"[{status} {normalized}] {why}{tail}");
        }
    }
}
