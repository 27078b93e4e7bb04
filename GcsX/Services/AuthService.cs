/*
 * Signs a user in to Google and returns the tokens with the user's profile, by three routes. The
 * first is a browser authorization-code flow with PKCE, whose redirect lands on a local
 * HttpListener. The second renews from a refresh token, and the third refreshes from the gcloud
 * application-default credentials file. Every route builds a form and posts it through
 * PostTokenAsync, which turns OAuth error replies into a readable message. After a token exchange
 * succeeds, the two sign-in routes also call FetchUserInfoAsync. One browser login is tracked at a
 * time in _loginCts: a new LoginAsync cancels the pending one, and CancelLogin cancels whichever
 * is current.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>
/// Google sign-in for the AI assistant: the installed-app flow (browser, loopback redirect, PKCE),
/// refresh-token renewal, user info, and the gcloud application-default credentials on this
/// machine. Each endpoint can be pointed elsewhere with the environment variable named next to it.
/// </summary>
public sealed class AuthService
{
    public const string AuthEndpointEnvVar = "GCSX_OAUTH_AUTH_URL";
    public const string AuthEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    public const string TokenEndpointEnvVar = "GCSX_OAUTH_TOKEN_URL";
    public const string TokenEndpoint = "https://oauth2.googleapis.com/token";
    public const string UserInfoEndpointEnvVar = "GCSX_OAUTH_USERINFO_URL";
    public const string UserInfoEndpoint = "https://openidconnect.googleapis.com/v1/userinfo";
    /// <summary>Optional: sent with token requests for client types that require a secret.</summary>
    public const string ClientSecretEnvVar = "GCSX_OAUTH_CLIENT_SECRET";

    private const string Scopes = "openid email profile https://www.googleapis.com/auth/cloud-platform";
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(5);

    private readonly HttpClient _http;
    private CancellationTokenSource? _loginCts;

    public AuthService(HttpClient? http = null)
    {
        // The 30-second timeout bounds every token and user-info request made with a client
        // created here; a client passed in keeps its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    private static string Endpoint(string envVar, string fallback) => AiAgentService.Setting(envVar, fallback);

    public Task<(TokenResponse? tokens, string? error)> RefreshTokenAsync(string clientId, string refreshToken)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = clientId,
            ["refresh_token"] = refreshToken,
        };
        // The secret goes into the form only when the environment variable holds one, so clients
        // without a secret send just the id.
        AddClientSecret(form);
        // Renewal is not tied to any login, so it ends only on success, failure or the HttpClient
        // timeout.
        return PostTokenAsync(form, CancellationToken.None);
    }

    /// <summary>Null when the request fails.</summary>
    public async Task<UserInfoResponse?> FetchUserInfoAsync(string accessToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint(UserInfoEndpointEnvVar, UserInfoEndpoint));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            return JsonSerializer.Deserialize<UserInfoResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens the browser at the consent page and waits (up to 5 minutes, or until
    /// <see cref="CancelLogin"/>) for the redirect to a loopback port, then trades the code for
    /// tokens. When no browser opens, <paramref name="showAddress"/> gets the address to open by
    /// hand, and the wait goes on.
    /// </summary>
    public async Task<(TokenResponse? tokens, UserInfoResponse? userInfo, string? error)> LoginAsync(string clientId, Action<string>? showAddress = null)
    {
        // Cancelling the earlier login makes its wait throw, so it returns its cancelled message
        // and its listener is disposed on the way out.
        _loginCts?.Cancel();
        // The source also cancels itself after LoginTimeout, so the same catch below reports both
        // a timeout and CancelLogin.
        using var cts = new CancellationTokenSource(LoginTimeout);
        _loginCts = cts;

        // 32 random bytes encode to 43 base64url characters, the shortest verifier PKCE accepts;
        // the challenge is the SHA-256 of that text (method S256).
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The state ties the redirect to this request; a reply carrying a different state yields
        // no code.
        string state = Base64Url(RandomNumberGenerator.GetBytes(16));
        string redirectUri = $"http://127.0.0.1:{FreeLoopbackPort()}/";

        using var listener = new HttpListener();
        // The same redirectUri string must be sent again in the token exchange, because the server
        // compares the two.
        listener.Prefixes.Add(redirectUri);
        listener.Start();

        // The challenge and state need no escaping, since base64url uses only URL-safe characters;
        // access_type=offline with prompt=consent asks Google for a refresh token.
        string url = Endpoint(AuthEndpointEnvVar, AuthEndpoint)
            + "?response_type=code"
            + "&client_id=" + Uri.EscapeDataString(clientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
            + "&scope=" + Uri.EscapeDataString(Scopes)
            + "&code_challenge=" + challenge
            + "&code_challenge_method=S256"
            + "&state=" + state
            + "&access_type=offline&prompt=consent";
        try
        {
            // With UseShellExecute the URL is handed to the system's default browser instead of
            // being run as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            showAddress?.Invoke($"Could not open the browser ({ex.Message}). Open this address: {url}");
        }

        string? code;
        try
        {
            // Only the first request to the port is taken; WaitAsync stops the waiting, and the
            // listener itself closes when it is disposed.
            var context = await listener.GetContextAsync().WaitAsync(cts.Token).ConfigureAwait(false);
            var query = context.Request.QueryString;
            code = query["state"] == state ? query["code"] : null;
            string? denied = query["error"];

            // A page is written on failure as well, so the browser tab gets an answer either way.
            var page = Encoding.UTF8.GetBytes(code != null
                ? "<html><body>로그인이 완료되었습니다. 이 창을 닫고 GcsX로 돌아가세요.</body></html>"
                : "<html><body>로그인에 실패했습니다. GcsX로 돌아가세요.</body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, cts.Token).ConfigureAwait(false);
            context.Response.Close();

            // The server puts its reason, such as access_denied when the user declines, in the
            // error parameter.
            if (code == null)
                return (null, null, "Sign-in failed: " + (denied ?? "the reply did not match this request"));
        }
        catch (OperationCanceledException)
        {
            return (null, null, "Sign-in was cancelled or timed out.");
        }
        finally
        {
            // The field is cleared only while it still holds this login's source; a newer
            // LoginAsync may already own it, and clearing it then would leave CancelLogin unable
            // to reach that login.
            if (ReferenceEquals(_loginCts, cts))
                _loginCts = null;
        }

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["client_id"] = clientId,
            ["redirect_uri"] = redirectUri,
            ["code_verifier"] = verifier,
        };
        AddClientSecret(form);
        // The exchange is not cancellable, since _loginCts was already released above.
        var (tokens, error) = await PostTokenAsync(form, CancellationToken.None).ConfigureAwait(false);
        if (tokens?.access_token == null)
            return (null, null, error ?? "The token reply had no access token.");
        // A failed user-info request gives a null profile but still a successful login.
        return (tokens, await FetchUserInfoAsync(tokens.access_token).ConfigureAwait(false), null);
    }

    /// <summary>
    /// Signs in with the gcloud application-default credentials of this machine
    /// (GOOGLE_APPLICATION_CREDENTIALS, else application_default_credentials.json in the gcloud
    /// configuration folder). The refresh token stays in that file: the tokens returned carry none,
    /// so the session ends when the access token expires.
    /// </summary>
    public async Task<(TokenResponse? tokens, UserInfoResponse? userInfo, string? error)> TryLoadLocalGcloudCredentialsAsync()
    {
        // The file is searched in this order: GOOGLE_APPLICATION_CREDENTIALS, then the
        // CLOUDSDK_CONFIG folder, then %APPDATA%\gcloud on Windows or ~/.config/gcloud elsewhere.
        string? path = Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS");
        if (string.IsNullOrEmpty(path))
        {
            string? configDir = Environment.GetEnvironmentVariable("CLOUDSDK_CONFIG");
            if (string.IsNullOrEmpty(configDir))
            {
                configDir = OperatingSystem.IsWindows()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "gcloud")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "gcloud");
            }
            path = Path.Combine(configDir, "application_default_credentials.json");
        }
        if (!File.Exists(path))
            return (null, null, $"{path} not found (run 'gcloud auth application-default login').");

        string? type, clientId, clientSecret, refreshToken;
        try
        {
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(path).ConfigureAwait(false));
            var root = doc.RootElement;
            type = Str(root, "type");
            clientId = Str(root, "client_id");
            clientSecret = Str(root, "client_secret");
            refreshToken = Str(root, "refresh_token");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return (null, null, $"{path}: {ex.Message}");
        }
        // Only an authorized_user file carries the client id and refresh token used here; any
        // other type, such as a service-account key, is refused.
        if (type != "authorized_user" || clientId == null || refreshToken == null)
            return (null, null, $"{path} does not hold user credentials (type {type ?? "none"}).");

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = clientId,
            ["refresh_token"] = refreshToken,
        };
        // The secret here is the file's own, not the one AddClientSecret reads from the
        // environment.
        if (clientSecret != null)
            form["client_secret"] = clientSecret;
        var (tokens, error) = await PostTokenAsync(form, CancellationToken.None).ConfigureAwait(false);
        if (tokens?.access_token == null)
            return (null, null, error ?? "The token reply had no access token.");
        // Whatever the token endpoint returns, the result never carries the file's refresh token
        // onward.
        tokens.refresh_token = null;
        return (tokens, await FetchUserInfoAsync(tokens.access_token).ConfigureAwait(false), null);

        // A missing or non-string property reads as null, so a number or object in the file
        // becomes a validation message instead of an exception.
        static string? Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    public void CancelLogin()
    {
        _loginCts?.Cancel();
    }

    private async Task<(TokenResponse? tokens, string? error)> PostTokenAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsync(Endpoint(TokenEndpointEnvVar, TokenEndpoint), new FormUrlEncodedContent(form), ct)
                .ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A body that deserializes to null leaves tokens null, and the callers then report
            // that no access token came back.
            if (response.IsSuccessStatusCode)
                return (JsonSerializer.Deserialize<TokenResponse>(json), null);

            // OAuth errors come as {"error": "...", "error_description": "..."}.
            string detail = json;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // For example, {"error":"invalid_grant","error_description":"Bad Request"} with
                // status 400 becomes "HTTP 400: invalid_grant: Bad Request". A non-JSON body, a
                // missing error key or a non-object root leaves the raw body as the detail.
                detail = root.GetProperty("error").GetString()
                    + (root.TryGetProperty("error_description", out var d) ? ": " + d.GetString() : string.Empty);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
            }
            return (null, $"HTTP {(int)response.StatusCode}: {detail}");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return (null, ex.Message);
        }
    }

    private static void AddClientSecret(Dictionary<string, string> form)
    {
        var secret = Environment.GetEnvironmentVariable(ClientSecretEnvVar);
        // A value of only whitespace counts as unset, and surrounding spaces are trimmed off.
        if (!string.IsNullOrWhiteSpace(secret))
            form["client_secret"] = secret.Trim();
    }

    private static int FreeLoopbackPort()
    {
        // Port 0 lets the system pick a free loopback port, and stopping the probe releases it so
        // the HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Converts standard base64 to the URL-safe form: "+" becomes "-", "/" becomes "_", and the
    /// trailing "=" padding is dropped. For example, bytes encoding to "ab+/cQ==" give "ab-_cQ".
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
