/*
 * Tests AuthService against a stub HTTP handler that records each request with its body.
 * RefreshTokenAsync posts a refresh-token grant to the Google OAuth token endpoint. It returns
 * either the parsed tokens or a formatted error string. TryLoadLocalGcloudCredentialsAsync reads
 * the authorized-user file named by GOOGLE_APPLICATION_CREDENTIALS and refreshes with its client
 * id, secret and refresh token. It then fetches the user profile using the new access token as a
 * Bearer header.
 */
using System.Net;
using GcsX.Services;
using Xunit;

namespace GcsX.Tests;

public class AuthServiceTests
{
    /// <summary>
    /// Decodes an application/x-www-form-urlencoded body into a dictionary so the grant fields can
    /// be checked by name.
    /// </summary>
    private static Dictionary<string, string> Form(string body) =>
        body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));

    [Fact]
    public async Task Refresh_posts_refresh_grant_and_reads_tokens_or_error()
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK,
            """{"access_token":"ya29.new","expires_in":3599,"id_token":"eyJ.id","token_type":"Bearer"}""");
        var (tokens, error) = await new AuthService(new HttpClient(handler)).RefreshTokenAsync("cid.apps", "1//refresh");

        Assert.Null(error);
        Assert.Equal(("ya29.new", 3599, "eyJ.id"), (tokens!.access_token, tokens.expires_in, tokens.id_token));
        var (req, body) = handler.Sent.Single();
        Assert.Equal("https://oauth2.googleapis.com/token", req.RequestUri!.ToString());
        var form = Form(body);
        // The form must carry the grant type, the client id and the refresh token that were passed
        // in.
        Assert.Equal(("refresh_token", "cid.apps", "1//refresh"), (form["grant_type"], form["client_id"], form["refresh_token"]));

        var revoked = new StubHttpHandler(HttpStatusCode.BadRequest,
            """{"error":"invalid_grant","error_description":"Token has been expired or revoked."}""");
        var (none, refreshError) = await new AuthService(new HttpClient(revoked)).RefreshTokenAsync("cid.apps", "1//old");
        Assert.Null(none);
        // An error reply becomes "HTTP <status>: <error>: <error_description>", and no tokens are
        // returned.
        Assert.Equal("HTTP 400: invalid_grant: Token has been expired or revoked.", refreshError);
    }

    [Fact]
    public async Task Local_gcloud_credentials_are_refreshed_and_keep_no_refresh_token()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, """{"type":"authorized_user","client_id":"gc.apps","client_secret":"s3","refresh_token":"1//adc"}""");
        // Route answers by method: the POST is the token refresh, and any other request is the
        // user-profile lookup.
        var handler = new StubHttpHandler(HttpStatusCode.OK, "")
        {
            Route = r => r.Method == HttpMethod.Post
                ? (HttpStatusCode.OK, """{"access_token":"ya29.adc","expires_in":3600,"refresh_token":"1//x"}""")
                : (HttpStatusCode.OK, """{"name":"Pilot","email":"pilot@example.com"}"""),
        };
        // The environment variable is process-wide, so it is cleared in finally to avoid leaking
        // into other tests.
        Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", file);
        try
        {
            var (tokens, user, error) = await new AuthService(new HttpClient(handler)).TryLoadLocalGcloudCredentialsAsync();

            Assert.Null(error);
            Assert.Equal("ya29.adc", tokens!.access_token);
            // The token response includes a refresh_token, but the returned tokens drop it.
            Assert.Null(tokens.refresh_token);
            Assert.Equal("pilot@example.com", user!.email);
            // Sent[0] is the refresh POST. Its form must use the client id, secret and refresh
            // token taken from the credentials file.
            var form = Form(handler.Sent[0].Body);
            Assert.Equal(("gc.apps", "s3", "1//adc"), (form["client_id"], form["client_secret"], form["refresh_token"]));
            // Sent[1] is the profile request, authorised with the freshly issued access token.
            Assert.Equal("Bearer ya29.adc", handler.Sent[1].Request.Headers.Authorization!.ToString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", null);
            File.Delete(file);
        }
    }
}
