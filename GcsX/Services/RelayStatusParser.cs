using System;
using System.Globalization;
using System.Text.Json;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// 릴레이 <c>/v1/status</c> JSON → <see cref="RelayDeviceStatus"/> / <see cref="RelayFirmwareStatus"/>.
/// 어느 한 필드가 빠지거나 형식이 다르면 그 값만 null로 남을 뿐 파싱 전체가 실패하지 않는다.
/// 들어오는 문서 모양도 둘 다 지원한다:
/// <c>{"sessions":[…,{"deviceCode":…}]}</c>(목록) / <c>{"firmware":…, …}</c>·<c>{"device":{…}}</c>(세션 1개).
/// </summary>
public static class RelayStatusParser
{
    /// <summary>
    /// status JSON에서 이 장비(<paramref name="deviceCode"/>)의 세션을 찾아 읽는다.
    /// 목록 모양(<c>sessions</c>)이면 <see cref="FindDevice"/>로 id/deviceCode가 일치하는 세션을,
    /// 세션 모양이면 그 문서를 읽는다. 어느 모양도 아니거나 이 장비의 세션이 없으면 null.
    /// </summary>
    public static RelayDeviceStatus? ParseDeviceStatus(string json, string deviceCode)
    {
        // JsonDocument.Parse throws JsonException on malformed text, so the tolerance for missing
        // or mistyped fields applies only to well-formed JSON. The document is disposed on return,
        // so every value must be copied out before then.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return null;

        // A sessions array takes priority over every other shape. FindDevice parses the text
        // again, and it returns null when no entry matches this device.
        if (root.TryGetProperty("sessions", out var sessions) && sessions.ValueKind == JsonValueKind.Array)
            return FindDevice(json, deviceCode);

        // 감싼 모양 {"device":{"id":…, …}} / {"session":{…}}도 받는다.
        foreach (var key in new[] { "device", "session" })
            if (root.TryGetProperty(key, out var session) && session.ValueKind == JsonValueKind.Object)
                return ReadSession(session, deviceCode);

        // This runs only when neither device nor session holds an object. So a root whose device
        // is a string or number still counts as a bare session and is read from the root.
        return root.TryGetProperty("firmware", out _)
            || root.TryGetProperty("controlState", out _)
            || root.TryGetProperty("controlConnected", out _)
            || root.TryGetProperty("device", out _)
            || root.TryGetProperty("deviceCode", out _)
            || root.TryGetProperty("id", out _)
            ? ReadSession(root, deviceCode)
            : null;
    }

    /// <summary>한 세션 객체를 모델로. <c>id</c>가 없으면 deviceCode·device, 그것도 없으면 호출 측 deviceCode로 채운다.</summary>
    private static RelayDeviceStatus ReadSession(JsonElement s, string deviceCode)
    {
        // Every field is optional. Wrong types become null instead of throwing, so a partial
        // report still yields a model.
        return new RelayDeviceStatus
        {
            Id = Str(s, "id") ?? Str(s, "deviceCode") ?? Str(s, "device") ?? deviceCode,
            GcsPort = (int)(Int64(s, "gcsPort") ?? 0),
            Alias = Str(s, "alias"),
            ControlState = Str(s, "controlState"),
            ControlConnected = Bool(s, "controlConnected"),
            Firmware = ParseFirmware(s),
        };
    }

    /// <summary>
    /// <c>sessions</c> 목록에서 id 또는 deviceCode가 <paramref name="deviceCode"/>와 정확히 같은 세션을 고른다.
    /// 그런 세션이 없으면 null.
    /// </summary>
    public static RelayDeviceStatus? FindDevice(string statusJson, string deviceCode)
    {
        // Without a sessions array this returns null, even if the root itself looks like a single
        // session.
        using var doc = JsonDocument.Parse(statusJson);
        if (!doc.RootElement.TryGetProperty("sessions", out var sessions)
            || sessions.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var s in sessions.EnumerateArray())
        {
            var id = Str(s, "id");
            var code = Str(s, "deviceCode");
            // The match is ordinal and case-sensitive. The first session whose id or deviceCode
            // matches wins, and later duplicates are ignored.
            if (string.Equals(id, deviceCode, StringComparison.Ordinal)
                || string.Equals(code, deviceCode, StringComparison.Ordinal))
                return ReadSession(s, deviceCode);
        }
        return null;
    }

    private static RelayFirmwareStatus? ParseFirmware(JsonElement session)
    {
        // A firmware value that is absent or not an object gives null, which Describe treats as
        // "no report".
        if (!session.TryGetProperty("firmware", out var fw) || fw.ValueKind != JsonValueKind.Object)
            return null;
        return new RelayFirmwareStatus
        {
            State = Str(fw, "state"),
            TransferId = Str(fw, "transferId"),
            Name = Str(fw, "name"),
            Size = Int64(fw, "size"),
            Crc32 = Str(fw, "crc32"),
            StagedUtc = Time(fw, "stagedUtc"),
            ExpiresUtc = Time(fw, "expiresUtc"),
            // delivered / flashing
            BytesSent = Int64(fw, "bytesSent"),
            Phase = Str(fw, "phase"),
            Detail = Str(fw, "detail"),
            // flashing
            Written = Int64(fw, "written"),
            Total = Int64(fw, "total"),
            Progress = Double(fw, "progress"),
            // failed
            Reason = Str(fw, "reason"),
            Error = Str(fw, "error"),
            UpdatedUtc = Time(fw, "updatedUtc"),
        };
    }

    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// TryGetInt64 fails for fractions such as 1.5 and for values outside the long range, and both
    /// give null.
    /// </summary>
    internal static long? Int64(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;

    internal static double? Double(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : null;

    internal static bool? Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : null;

    /// <summary>
    /// A timestamp string without an offset is taken as UTC. The result is always normalised to
    /// offset zero.
    /// </summary>
    internal static DateTimeOffset? Time(JsonElement e, string name) =>
        Str(e, name) is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t : null;
}
