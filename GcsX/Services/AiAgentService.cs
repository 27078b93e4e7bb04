/*
 * Sends one chat history to one of three kinds of backend and reduces every reply to the same
 * (text, usage, error) tuple: Gemini's generateContent, OpenAI-style chat completions for Groq and
 * OpenRouter, or a JSON-RPC chat server. Each public method builds its request body, resolves its
 * base URL through Setting on every call, and passes the request to SendAsync. SendAsync turns an
 * unreachable server into error text. The caller then parses the body leniently and checks the
 * provider's error object before the HTTP status. All requests share one HttpClient.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// Sends one chat turn to an AI provider and returns (text, usage, error). HTTP and provider errors
/// come back in error with the status code in the text (the caller looks for "401" to refresh its
/// token); cancellation is thrown as OperationCanceledException.
/// Each base URL can be pointed elsewhere (e.g. a local server) with the environment variable named
/// next to it.
/// </summary>
public sealed class AiAgentService
{
    public const string GeminiBaseUrlEnvVar = "GCSX_GEMINI_BASE_URL";
    public const string GeminiBaseUrl = "https://generativelanguage.googleapis.com/v1beta";
    public const string GroqBaseUrlEnvVar = "GCSX_GROQ_BASE_URL";
    public const string GroqBaseUrl = "https://api.groq.com/openai/v1";
    public const string OpenRouterBaseUrlEnvVar = "GCSX_OPENROUTER_BASE_URL";
    public const string OpenRouterBaseUrl = "https://openrouter.ai/api/v1";
    /// <summary>When set, replaces the AIS chat URL the caller passes.</summary>
    public const string AisChatUrlEnvVar = "GCSX_AIS_CHAT_URL";

    // Null parts (text or inlineData) are left out, as the generateContent API expects.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// One client is reused for every provider and request.
    /// </summary>
    private readonly HttpClient _http;

    public AiAgentService(HttpClient? http = null)
    {
        // An injected client keeps its own timeout. If the timeout of the default client expires,
        // HttpClient throws TaskCanceledException, which SendAsync does not catch, so it reaches
        // the caller like a cancellation.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
    }

    internal static string Setting(string envVar, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(envVar);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().TrimEnd('/');
    }

    /// <summary>Gemini generateContent. The API key is used when given, else the OAuth access token.</summary>
    public async Task<(string text, UsageMetadataItem? usage, string? error)> GenerateContentAsync(
        string modelId, string? oauthAccess, string apiKey, string systemPrompt,
        List<ContentItem> history, string thinkingLevel, CancellationToken ct)
    {
        // The history list is serialized as the contents array exactly as given, with roles and
        // parts unchanged.
        var body = new VertexRequest
        {
            systemInstruction = new SystemInstructionItem { parts = { new PartItem { text = systemPrompt } } },
            contents = history,
            generationConfig = new GenerationConfig
            {
                // "off" sends no thinking config at all.
                thinkingConfig = string.IsNullOrEmpty(thinkingLevel) || thinkingLevel == "off"
                    ? null
                    : new ThinkingConfig { thinkingLevel = thinkingLevel },
            },
        };

        // The model id is escaped, so an id such as "a/b" becomes "a%2Fb" and stays one path
        // segment before ":generateContent".
        var url = $"{Setting(GeminiBaseUrlEnvVar, GeminiBaseUrl)}/models/{Uri.EscapeDataString(modelId)}:generateContent";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json"),
        };
        // When both credentials are given, only the API key header is sent and the OAuth token is
        // ignored.
        if (!string.IsNullOrWhiteSpace(apiKey))
            request.Headers.Add("x-goog-api-key", apiKey.Trim());
        else if (!string.IsNullOrEmpty(oauthAccess))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", oauthAccess);
        else
            return (string.Empty, null, "No API key or access token.");

        var (status, json, sendError) = await SendAsync(request, ct).ConfigureAwait(false);
        if (sendError != null)
            return (string.Empty, null, sendError);

        // Invalid JSON leaves response null, and the raw body is then reported together with the
        // status.
        VertexResponse? response = null;
        try { response = JsonSerializer.Deserialize<VertexResponse>(json); }
        catch (JsonException) { }

        // A provider error object takes priority over the status code, so its code, status and
        // message reach the caller.
        if (response?.error != null)
            return (string.Empty, null, $"HTTP {response.error.code} {response.error.status}: {response.error.message}");
        if (status >= 300 || response == null)
            return (string.Empty, null, $"HTTP {status}: {json}");

        var candidate = response.candidates?.FirstOrDefault();
        // Only the first candidate is used, and the text of all its parts is joined. Parts without
        // text contribute nothing.
        var text = string.Concat(candidate?.content?.parts.Select(p => p.text) ?? []);
        // Usage is still returned with an empty answer, so tokens spent on it can be counted.
        if (string.IsNullOrEmpty(text))
            return (string.Empty, response.usageMetadata, $"Empty response (finishReason: {candidate?.finishReason ?? "none"}).");
        return (text, response.usageMetadata, null);
    }

    public Task<(string text, UsageMetadataItem? usage, string? error)> GenerateGroqContentAsync(
        string modelId, string apiKey, string systemPrompt, List<ContentItem> history, CancellationToken ct)
        => ChatCompletionsAsync(Setting(GroqBaseUrlEnvVar, GroqBaseUrl), modelId, apiKey, systemPrompt, history, ct);

    public Task<(string text, UsageMetadataItem? usage, string? error)> GenerateOpenRouterContentAsync(
        string modelId, string apiKey, string systemPrompt, List<ContentItem> history, CancellationToken ct)
        => ChatCompletionsAsync(Setting(OpenRouterBaseUrlEnvVar, OpenRouterBaseUrl), modelId, apiKey, systemPrompt, history, ct);

    /// <summary>
    /// The AIS chat server: one JSON-RPC request posted to <paramref name="baseUrl"/> with the
    /// Google id token as bearer; the reply is result.message and result.usage.
    /// </summary>
    public async Task<(string text, UsageMetadataItem? usage, string? error)> GenerateAisChatContentAsync(
        string baseUrl, JsonRpcRequest payload, string? idToken, CancellationToken ct)
    {
        // The environment override replaces the caller's URL entirely. A caller URL without an
        // override is used as given, with no trimming.
        using var request = new HttpRequestMessage(HttpMethod.Post, Setting(AisChatUrlEnvVar, baseUrl))
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        // Without an id token the request is sent with no Authorization header at all.
        if (!string.IsNullOrEmpty(idToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

        var (status, json, sendError) = await SendAsync(request, ct).ConfigureAwait(false);
        if (sendError != null)
            return (string.Empty, null, sendError);

        JsonRpcResponse? response = null;
        try { response = JsonSerializer.Deserialize<JsonRpcResponse>(json); }
        catch (JsonException) { }

        if (response?.error != null)
            return (string.Empty, null, $"HTTP {status}, JSON-RPC error {response.error.code}: {response.error.message}");
        // A success status with no result object is treated as a failure and reports the raw body.
        if (status >= 300 || response?.result == null)
            return (string.Empty, null, $"HTTP {status}: {json}");
        // A result whose message is null yields empty text with no error, unlike the
        // empty-response checks of the other providers.
        return (response.result.message ?? string.Empty, response.result.usage, null);
    }

    /// <summary>OpenAI-style POST {base}/chat/completions (Groq, OpenRouter).</summary>
    private async Task<(string text, UsageMetadataItem? usage, string? error)> ChatCompletionsAsync(
        string baseUrl, string modelId, string apiKey, string systemPrompt, List<ContentItem> history, CancellationToken ct)
    {
        // The system prompt always goes first as a separate "system" message.
        var messages = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = systemPrompt } };
        foreach (var item in history)
        {
            JsonNode content;
            // Only an item that holds an image uses the array-of-parts form. Text-only items
            // collapse to a plain string.
            if (item.parts.Any(p => p.inlineData != null))
            {
                // Images go as data URLs next to the text parts.
                var parts = new JsonArray();
                foreach (var p in item.parts)
                {
                    if (p.text != null)
                        parts.Add(new JsonObject { ["type"] = "text", ["text"] = p.text });
                    if (p.inlineData != null)
                        parts.Add(new JsonObject
                        {
                            ["type"] = "image_url",
                            ["image_url"] = new JsonObject { ["url"] = $"data:{p.inlineData.mimeType};base64,{p.inlineData.data}" },
                        });
                }
                content = parts;
            }
            else
            {
                // string.Concat treats null texts as empty, so an item with no text becomes "".
                content = JsonValue.Create(string.Concat(item.parts.Select(p => p.text)))!;
            }
            messages.Add(new JsonObject
            {
                ["role"] = item.role == "model" ? "assistant" : item.role,
                ["content"] = content,
            });
        }
        var body = new JsonObject { ["model"] = modelId, ["messages"] = messages };

        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/chat/completions")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // A null key becomes an empty bearer token. The request is still sent, and the resulting
        // error comes back from the server.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey?.Trim() ?? string.Empty);

        var (status, json, sendError) = await SendAsync(request, ct).ConfigureAwait(false);
        if (sendError != null)
            return (string.Empty, null, sendError);

        JsonNode? root = null;
        try { root = JsonNode.Parse(json); }
        catch (JsonException) { }

        // The error member is checked before the status code, because these APIs can return a JSON
        // error object with their error statuses.
        var error = root?["error"];
        if (error != null)
            return (string.Empty, null, $"HTTP {status}: {error["message"]?.ToString() ?? error.ToJsonString()}");
        if (status >= 300 || root == null)
            return (string.Empty, null, $"HTTP {status}: {json}");

        UsageMetadataItem? usage = null;
        // Missing token fields default to 0. The fields are renamed to Gemini's usage names so
        // callers handle one type.
        if (root["usage"] is JsonObject u)
        {
            usage = new UsageMetadataItem
            {
                promptTokenCount = u["prompt_tokens"]?.GetValue<int>() ?? 0,
                candidatesTokenCount = u["completion_tokens"]?.GetValue<int>() ?? 0,
                totalTokenCount = u["total_tokens"]?.GetValue<int>() ?? 0,
            };
        }
        // Only the first choice's message content is read. A missing or empty content is reported
        // with its finish_reason.
        var text = root["choices"]?[0]?["message"]?["content"]?.ToString();
        if (string.IsNullOrEmpty(text))
            return (string.Empty, usage, $"Empty response (finish_reason: {root["choices"]?[0]?["finish_reason"]?.ToString() ?? "none"}).");
        return (text, usage, null);
    }

    /// <summary>Status code and body, or an error text when the server could not be reached.</summary>
    private async Task<(int status, string json, string? error)> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            // The status code is not checked here, so error bodies are read too and the callers
            // decide what a status means.
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ((int)response.StatusCode, json, null);
        }
        catch (HttpRequestException ex)
        {
            // Status 0 marks that no response was received. Cancellation is not caught and
            // propagates to the caller.
            return (0, string.Empty, $"Could not reach {request.RequestUri?.Host}: {ex.Message}");
        }
    }
}
