/*
 * Plain classes for JSON bodies: an OAuth-style token and user-info response, a Vertex
 * generateContent request and its response, and a JSON-RPC 2.0 chat envelope that shares the same
 * error and usage types. Property names are lowercase so that, with default System.Text.Json
 * options, they map directly to the wire field names. The one exception is Params, which is
 * renamed explicitly.
 */
using System.Text.Json.Serialization;

namespace GcsX.Models;

public class TokenResponse
{
    public string? access_token { get; set; }
    public int expires_in { get; set; }
    public string? refresh_token { get; set; }
    public string? scope { get; set; }
    public string? token_type { get; set; }
    public string? id_token { get; set; }
}

public class UserInfoResponse
{
    public string? name { get; set; }
    public string? email { get; set; }
    public string? picture { get; set; }
}

public class VertexRequest
{
    public SystemInstructionItem? systemInstruction { get; set; }
    /// <summary>
    /// The list starts empty, so callers can add conversation turns without a null check.
    /// </summary>
    public List<ContentItem> contents { get; set; } = new();
    public GenerationConfig? generationConfig { get; set; }
}

public class ContentItem
{
    public string? role { get; set; }
    public List<PartItem> parts { get; set; } = new();
}

public class PartItem
{
    public string? text { get; set; }
    public InlineDataItem? inlineData { get; set; }
}

public class InlineDataItem
{
    public string mimeType { get; set; } = "image/png";
    /// <summary>
    /// Vertex inline data carries base64-encoded bytes of the given mimeType, which defaults to
    /// PNG.
    /// </summary>
    public string data { get; set; } = string.Empty;
}

public class SystemInstructionItem
{
    public List<PartItem> parts { get; set; } = new();
}

public class ThinkingConfig
{
    public string? thinkingLevel { get; set; }
}

public class GenerationConfig
{
    /// <summary>
    /// These defaults are sent whenever a caller leaves a value unset.
    /// </summary>
    public double temperature { get; set; } = 0.4;
    public int maxOutputTokens { get; set; } = 2048;
    public double topP { get; set; } = 0.95;
    public ThinkingConfig? thinkingConfig { get; set; }
}

public class VertexResponse
{
    public List<CandidateItem>? candidates { get; set; }
    public UsageMetadataItem? usageMetadata { get; set; }
    public ErrorItem? error { get; set; }
}

public class CandidateItem
{
    public ContentItem? content { get; set; }
    public string? finishReason { get; set; }
}

public class UsageMetadataItem
{
    public int promptTokenCount { get; set; }
    public int candidatesTokenCount { get; set; }
    public int totalTokenCount { get; set; }
    /// <summary>
    /// These counts are nullable, so a field missing from the reply stays null and is not confused
    /// with zero.
    /// </summary>
    public int? used { get; set; }
    public int? total { get; set; }
    public int? available { get; set; }
    public int? lastPromptTokens { get; set; }
    public int? lastCompletionTokens { get; set; }
}

public class ErrorItem
{
    public int code { get; set; }
    public string? message { get; set; }
    public string? status { get; set; }
}

public class JsonRpcResponse
{
    public string? jsonrpc { get; set; }
    /// <summary>
    /// The type is object because a JSON-RPC id may be a number, a string or null.
    /// </summary>
    public object? id { get; set; }
    public JsonRpcResult? result { get; set; }
    public ErrorItem? error { get; set; }
}

public class JsonRpcResult
{
    public string? message { get; set; }
    public UsageMetadataItem? usage { get; set; }
}

public class JsonRpcRequest
{
    public string jsonrpc { get; set; } = "2.0";
    public string method { get; set; } = "chat/query";
    /// <summary>
    /// C# reserves "params", so the property has another name and is mapped back to "params" on the
    /// wire.
    /// </summary>
    [JsonPropertyName("params")]
    public JsonRpcParams Params { get; set; } = new();
    public int id { get; set; } = 1001;
}

public class JsonRpcParams
{
    public string message { get; set; } = string.Empty;
    /// <summary>
    /// When the list is null, the field is left out of the JSON instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CustomParamItem>? parameters { get; set; }
}

public class CustomParamItem
{
    public string name { get; set; } = string.Empty;
    public string currentValue { get; set; } = string.Empty;
    public string description { get; set; } = string.Empty;
}
