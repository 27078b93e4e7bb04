using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using GcsX.Models;
using GcsX.Services;
using GcsX.ViewModels;
using Xunit;

namespace GcsX.Tests;

public class AiAgentServiceTests
{
    private static List<ContentItem> History() => new()
    {
        new ContentItem { role = "user", parts = { new PartItem { text = "hi" } } },
        new ContentItem { role = "model", parts = { new PartItem { text = "hello" } } },
        new ContentItem
        {
            role = "user",
            parts = { new PartItem { text = "look" }, new PartItem { inlineData = new InlineDataItem { data = "QUJD" } } },
        },
    };

    [Fact]
    public async Task Gemini_builds_generateContent_and_reads_text_and_usage()
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK, """
            {"candidates":[{"content":{"role":"model","parts":[{"text":"Alt "},{"text":"is 10 m"}]},"finishReason":"STOP"}],
             "usageMetadata":{"promptTokenCount":12,"candidatesTokenCount":4,"totalTokenCount":16}}
            """);
        var service = new AiAgentService(new HttpClient(handler));

        var (text, usage, error) = await service.GenerateContentAsync("gemini-2.5-flash", "oauth", "KEY", "sys", History(), "low", default);

        Assert.Null(error);
        Assert.Equal("Alt is 10 m", text);
        Assert.Equal(16, usage!.totalTokenCount);
        var (req, body) = handler.Sent.Single();
        Assert.EndsWith("/models/gemini-2.5-flash:generateContent", req.RequestUri!.AbsolutePath);
        Assert.Equal("KEY", req.Headers.GetValues("x-goog-api-key").Single());
        var json = JsonNode.Parse(body)!;
        Assert.Equal("sys", (string?)json["systemInstruction"]!["parts"]![0]!["text"]);
        Assert.Equal("model", (string?)json["contents"]![1]!["role"]);
        Assert.Equal("QUJD", (string?)json["contents"]![2]!["parts"]![1]!["inlineData"]!["data"]);
        Assert.Equal("low", (string?)json["generationConfig"]!["thinkingConfig"]!["thinkingLevel"]);
        Assert.DoesNotContain("null", body);
    }

    [Fact]
    public async Task Gemini_error_carries_status_and_oauth_is_used_without_key()
    {
        var handler = new StubHttpHandler(HttpStatusCode.Unauthorized,
            """{"error":{"code":401,"message":"Request is missing required authentication credential.","status":"UNAUTHENTICATED"}}""");
        var service = new AiAgentService(new HttpClient(handler));

        var (text, _, error) = await service.GenerateContentAsync("m", "ya29.token", "", "sys", History(), "off", default);

        Assert.Equal(string.Empty, text);
        Assert.Contains("401", error);
        Assert.Contains("missing required authentication", error);
        var (req, body) = handler.Sent.Single();
        Assert.Equal("Bearer ya29.token", req.Headers.Authorization!.ToString());
        Assert.Null(JsonNode.Parse(body)!["generationConfig"]!["thinkingConfig"]);
    }

    [Fact]
    public async Task Groq_sends_openai_chat_and_maps_usage()
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK, """
            {"choices":[{"index":0,"message":{"role":"assistant","content":"Armed."},"finish_reason":"stop"}],
             "usage":{"prompt_tokens":30,"completion_tokens":2,"total_tokens":32}}
            """);
        var service = new AiAgentService(new HttpClient(handler));

        var (text, usage, error) = await service.GenerateGroqContentAsync("llama-3.3-70b-versatile", "gsk", "sys", History(), default);

        Assert.Null(error);
        Assert.Equal("Armed.", text);
        Assert.Equal((30, 2, 32), (usage!.promptTokenCount, usage.candidatesTokenCount, usage.totalTokenCount));
        var (req, body) = handler.Sent.Single();
        Assert.Equal("https://api.groq.com/openai/v1/chat/completions", req.RequestUri!.ToString());
        Assert.Equal("Bearer gsk", req.Headers.Authorization!.ToString());
        var messages = JsonNode.Parse(body)!["messages"]!.AsArray();
        Assert.Equal("system", (string?)messages[0]!["role"]);
        Assert.Equal("assistant", (string?)messages[2]!["role"]);
        Assert.Equal("hello", (string?)messages[2]!["content"]);
        Assert.Equal("data:image/png;base64,QUJD", (string?)messages[3]!["content"]![1]!["image_url"]!["url"]);
    }

    [Fact]
    public async Task OpenRouter_error_body_becomes_error()
    {
        var handler = new StubHttpHandler(HttpStatusCode.Unauthorized, """{"error":{"message":"No auth credentials found","code":401}}""");
        var service = new AiAgentService(new HttpClient(handler));

        var (text, usage, error) = await service.GenerateOpenRouterContentAsync("openrouter/free", "bad", "sys", History(), default);

        Assert.Equal(("", null), (text, usage));
        Assert.Equal("HTTP 401: No auth credentials found", error);
        Assert.StartsWith("https://openrouter.ai/api/v1/chat/completions", handler.Sent.Single().Request.RequestUri!.ToString());
    }

    [Fact]
    public async Task AisChat_posts_jsonrpc_and_reads_result_usage_and_error()
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK,
            """{"jsonrpc":"2.0","id":1001,"result":{"message":"BATT_CAPACITY is 5200","usage":{"used":2500,"total":10000}}}""");
        var service = new AiAgentService(new HttpClient(handler));
        var payload = new JsonRpcRequest { Params = new JsonRpcParams { message = "batt?", parameters = new() { new CustomParamItem { name = "BATT_CAPACITY", currentValue = "5200" } } } };

        var (text, usage, error) = await service.GenerateAisChatContentAsync("http://localhost:9/api/chat", payload, "idtok", default);

        Assert.Null(error);
        Assert.Equal("BATT_CAPACITY is 5200", text);
        Assert.Equal((2500, 10000), (usage!.used, usage.total));
        var (req, body) = handler.Sent.Single();
        Assert.Equal("http://localhost:9/api/chat", req.RequestUri!.ToString());
        Assert.Equal("Bearer idtok", req.Headers.Authorization!.ToString());
        var json = JsonNode.Parse(body)!;
        Assert.Equal("chat/query", (string?)json["method"]);
        Assert.Equal("BATT_CAPACITY", (string?)json["params"]!["parameters"]![0]!["name"]);

        var failing = new AiAgentService(new HttpClient(new StubHttpHandler(HttpStatusCode.OK,
            """{"jsonrpc":"2.0","id":1001,"error":{"code":-32001,"message":"quota exceeded"}}""")));
        var (_, _, rpcError) = await failing.GenerateAisChatContentAsync("http://localhost:9/api/chat", payload, null, default);
        Assert.Contains("quota exceeded", rpcError);
    }

    [Fact]
    public async Task AisChat_in_the_program_renews_the_id_token_and_answers_a_request_tag_through_the_AIS_server()
    {
        // A local token endpoint and AIS server: the AIS server takes only the renewed id token, and its first answer
        // asks for a parameter with a request tag. Gemini is the wrong service and refuses.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add(baseUrl + "/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await server.GetContextAsync(); } catch (Exception) { return; }
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var (status, json) = ctx.Request.Url!.AbsolutePath switch
                {
                    "/token" => (200, """{"access_token":"ya29.new","expires_in":3600,"id_token":"id.new"}"""),
                    "/ais" when ctx.Request.Headers["Authorization"] != "Bearer id.new" =>
                        (401, """{"jsonrpc":"2.0","id":1001,"error":{"code":401,"message":"Invalid or expired id token"}}"""),
                    "/ais" when body.Contains("battery capacity?") && body.Contains("Requested Parameter Data") =>
                        (200, """{"jsonrpc":"2.0","id":1001,"result":{"message":"BATT_CAPACITY is not loaded yet."}}"""),
                    "/ais" => (200, """{"jsonrpc":"2.0","id":1001,"result":{"message":"[REQUEST: PARAM BATT_CAPACITY]"}}"""),
                    _ => (403, """{"error":{"code":403,"message":"wrong service"}}"""),
                };
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                ctx.Response.Close();
            }
        });
        var settings = new[] { AiAgentService.AisChatUrlEnvVar, AiAgentService.GeminiBaseUrlEnvVar, AuthService.TokenEndpointEnvVar };
        Environment.SetEnvironmentVariable(settings[0], baseUrl + "/ais");
        Environment.SetEnvironmentVariable(settings[1], baseUrl + "/gemini");
        Environment.SetEnvironmentVariable(settings[2], baseUrl + "/token");
        using var vm = new MainViewModel(new NullSpeechService());
        var ai = vm.AiAgent;
        // The start's own session restore runs in the background; it finds no refresh token yet and must be past that
        // check before the test signs in, or it renews the tokens itself.
        await Task.Delay(500);
        var saved = (ai.UserEmail, ai.OAuthClientId, ai.OAuthAccessToken, ai.OAuthIdToken, ai.OAuthRefreshToken, ai.AiProvider);
        try
        {
            // Signed in over an hour ago: the access token and the id token that came with it have both expired.
            ai.UserEmail = "pilot@example.com";
            ai.OAuthClientId = "cid.apps";
            ai.OAuthAccessToken = "ya29.old";
            ai.OAuthIdToken = "id.old";
            ai.OAuthRefreshToken = "1//refresh";
            ai.AiProvider = "AIS Server";
            ai.ChatInputText = "battery capacity?";
            await ai.SendChatMessageCommand.ExecuteAsync(null);

            Assert.Null(ai.ErrorMessage);
            Assert.Equal("BATT_CAPACITY is not loaded yet.", ai.ChatMessages.Last().Message);
        }
        finally
        {
            (ai.UserEmail, ai.OAuthClientId, ai.OAuthAccessToken, ai.OAuthIdToken, ai.OAuthRefreshToken, ai.AiProvider) = saved;
            foreach (var setting in settings) Environment.SetEnvironmentVariable(setting, null);
        }
    }
}
