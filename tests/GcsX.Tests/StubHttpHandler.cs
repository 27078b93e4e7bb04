/*
 * Stands in for an HttpClient's transport. Each request's body is read and kept in Sent. The reply
 * comes from Route when it is set, otherwise from the constructor's status and body, and is always
 * sent as UTF-8 JSON content.
 */
using System.Net;
using System.Text;

namespace GcsX.Tests;

/// <summary>Answers every request with one canned status/body and records what was sent.</summary>
internal sealed class StubHttpHandler(HttpStatusCode status, string body) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = new();
    public Func<HttpRequestMessage, (HttpStatusCode, string)>? Route { get; init; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var sent = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
        Sent.Add((request, sent));
        var (code, text) = Route?.Invoke(request) ?? (status, body);
        return new HttpResponseMessage(code) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
    }
}
