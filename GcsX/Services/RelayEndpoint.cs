namespace GcsX.Services;

/// <summary>
/// The relay's base address (the RelayBaseUrl setting): an absolute https:// URL, or http:// for a
/// relay on this machine (localhost or a loopback address) only, since the token and the firmware
/// image would otherwise travel unencrypted.
/// </summary>
public sealed class RelayEndpoint
{
    /// <summary>The base address, always ending in '/', so relative paths resolve below it.</summary>
    public Uri BaseUri { get; }

    RelayEndpoint(Uri baseUri) => BaseUri = baseUri;

    public static bool TryCreate(string? baseUrl, out RelayEndpoint? endpoint)
    {
        endpoint = null;
        if (!Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return false;
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            return false;
        if (!uri.AbsolutePath.EndsWith('/'))
            uri = new UriBuilder(uri) { Path = uri.AbsolutePath + "/" }.Uri;
        endpoint = new RelayEndpoint(uri);
        return true;
    }

    /// <exception cref="ArgumentException">The address is not one <see cref="TryCreate"/> accepts.</exception>
    public static RelayEndpoint Create(string? baseUrl) =>
        TryCreate(baseUrl, out var endpoint) ? endpoint! : throw new ArgumentException(RemoteFlashReadiness.BlockedBadRelayUrl, nameof(baseUrl));
}
