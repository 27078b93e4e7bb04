using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>What the relay answered to a staged upload.</summary>
public sealed record RelayStageResult(string? TransferId, bool ControlConnected, bool Replaced, DateTimeOffset? ExpiresUtc, string? Detail);

/// <summary>
/// HTTP client for the relay's remote-firmware API below <see cref="RelayEndpoint.BaseUri"/>:
/// <list type="bullet">
/// <item><c>GET api/firmware/status?device=D</c> → the status JSON read by <see cref="RelayStatusParser"/>;</item>
/// <item><c>PUT api/firmware/stage?device=D&amp;name=N</c>, body the file bytes with Content-Length and
/// header <c>X-GcsX-Crc32</c> → <c>{transferId, controlConnected, replaced, expiresUtc, detail}</c>;</item>
/// <item><c>POST api/firmware/cancel?device=D</c> → discards the staged image.</item>
/// </list>
/// Every request carries the firmware token in <c>X-GcsX-Admin</c>. A reply that is not 2xx is
/// JSON <c>{code, error}</c> and becomes a <see cref="RelayFirmwareException"/>, as does a relay that
/// cannot be reached (code <c>unreachable</c>).
/// </summary>
public sealed class RelayFirmwareClient : IDisposable
{
    /// <summary>The token is compiled in: build with <c>-p:RelayFirmwareToken=…</c>.</summary>
    static readonly string Token = typeof(RelayFirmwareClient).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "RelayFirmwareToken")?.Value ?? "";

    readonly HttpClient _http;
    readonly Uri _base;

    /// <param name="handler">Sends the requests; null for the default network handler. Not disposed here.</param>
    public RelayFirmwareClient(RelayEndpoint endpoint, HttpMessageHandler? handler = null)
    {
        _base = endpoint.BaseUri;
        _http = handler != null ? new HttpClient(handler, disposeHandler: false) : new HttpClient();
    }

    /// <summary>The device's session on the relay; null when the relay does not know the device.</summary>
    public async Task<RelayDeviceStatus?> GetDeviceStatusAsync(string device, CancellationToken ct)
    {
        string json;
        try
        {
            json = await SendAsync(Request(HttpMethod.Get, "status", device), device, ct).ConfigureAwait(false);
        }
        catch (RelayFirmwareException ex) when (ex.Code == "unknown-device")
        {
            return null;
        }
        try
        {
            return RelayStatusParser.ParseDeviceStatus(json, device);
        }
        catch (JsonException ex)
        {
            throw new RelayFirmwareException(200, "bad-json", "릴레이의 상태 응답을 읽을 수 없습니다: " + ex.Message, ex);
        }
    }

    /// <summary>Uploads the file bytes for the device; the phone fetches them from the relay.</summary>
    public async Task<RelayStageResult> StageAsync(RelayStageRequest request, byte[] image, CancellationToken ct)
    {
        var message = Request(HttpMethod.Put, "stage", request.Device, "&name=" + Uri.EscapeDataString(request.Name));
        message.Headers.TryAddWithoutValidation("X-GcsX-Crc32", request.Crc32);
        message.Content = new ByteArrayContent(image);
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var json = await SendAsync(message, request.Device, ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            return new RelayStageResult(
                RelayStatusParser.Str(r, "transferId"),
                RelayStatusParser.Bool(r, "controlConnected") ?? false,
                RelayStatusParser.Bool(r, "replaced") ?? false,
                RelayStatusParser.Time(r, "expiresUtc"),
                RelayStatusParser.Str(r, "detail"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new RelayFirmwareException(200, "bad-json", "릴레이의 업로드 응답을 읽을 수 없습니다: " + ex.Message, ex);
        }
    }

    /// <summary>Discards the image staged for the device.</summary>
    public Task CancelAsync(string device, CancellationToken ct) =>
        SendAsync(Request(HttpMethod.Post, "cancel", device), device, ct);

    HttpRequestMessage Request(HttpMethod method, string action, string device, string moreQuery = "")
    {
        var request = new HttpRequestMessage(method, new Uri(_base, $"api/firmware/{action}?device={Uri.EscapeDataString(device)}{moreQuery}"));
        request.Headers.TryAddWithoutValidation("X-GcsX-Admin", Token);
        return request;
    }

    /// <summary>The body of a 2xx reply.</summary>
    async Task<string> SendAsync(HttpRequestMessage request, string device, CancellationToken ct)
    {
        using (request)
        {
            HttpResponseMessage response;
            string body;
            try
            {
                response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            // HttpClient's own timeout also surfaces as a cancellation, but of a token nobody cancelled.
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                throw new RelayFirmwareException(0, "unreachable", "릴레이에 연결할 수 없습니다: " + ex.Message, ex);
            }
            using (response)
            {
                if (response.IsSuccessStatusCode)
                    return body;
                var (code, error) = ParseError(body);
                throw RelayFirmwareException.FromResponse((int)response.StatusCode, code, error, device);
            }
        }
    }

    /// <summary>The relay's <c>{code, error}</c>; a short plain-text body is kept as the error text.</summary>
    static (string? Code, string? Error) ParseError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                return (RelayStatusParser.Str(doc.RootElement, "code"), RelayStatusParser.Str(doc.RootElement, "error"));
        }
        catch (JsonException) { }
        body = body.Trim();
        return (null, body.Length is > 0 and <= 200 && !body.StartsWith('<') ? body : null);
    }

    public void Dispose() => _http.Dispose();
}
