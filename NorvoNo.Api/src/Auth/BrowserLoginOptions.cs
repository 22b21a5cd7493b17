using NorvoNo.Core.Auth;

namespace NorvoNo.Api;

/// <summary>
/// Settings of the browser (OAuth2 + PKCE) sign-in: the server it signs in to and how long a
/// token request may take.
/// </summary>
public sealed class BrowserLoginOptions
{
    /// <summary>Path of the server's authorization endpoint, below <see cref="BaseUrl"/>.</summary>
    public const string AuthorizePath = "/oauth/authorize";

    /// <summary>Path of the server's token endpoint, below <see cref="BaseUrl"/>.</summary>
    public const string TokenPath = "/oauth/token";

    /// <summary>The client id this app presents to the authorization server (a public client, no secret).</summary>
    public const string ClientId = "norvono";

    /// <summary>The server address, e.g. <c>https://prd.evmeto.example</c>.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Longest a single token request (code exchange or refresh) may take.</summary>
    public TimeSpan TokenRequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Absolute URL of an endpoint below <see cref="BaseUrl"/>. Sign-in needs https; plain http is
    /// accepted only for a loopback host.
    /// </summary>
    /// <exception cref="BrowserLoginException">InvalidServerUrl when the address is not allowed.</exception>
    internal Uri ResolveEndpoint(string path)
    {
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var baseUri)
            || !(baseUri.Scheme == Uri.UriSchemeHttps || (baseUri.Scheme == Uri.UriSchemeHttp && baseUri.IsLoopback)))
        {
            throw new BrowserLoginException(
                BrowserLoginFailure.InvalidServerUrl,
                "The server address is not allowed for sign-in (https is required; http only for localhost).");
        }

        return new Uri(baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + path);
    }
}
