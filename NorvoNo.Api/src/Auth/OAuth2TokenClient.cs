/*
 * Performs the two OAuth2 token grants, code exchange and refresh, against the token endpoint
 * below BaseUrl. Both build a form and go through RequestAsync. That method posts the form
 * url-encoded, bounds the call by TokenRequestTimeout linked to the caller's token, and parses the
 * body as JSON when it can. It then checks the status and the required fields. The fullSet flag
 * sets how strict that check is: a code exchange needs all three values, a refresh only the access
 * token. Cancelling the caller's token is rethrown as it is, not wrapped.
 */
using System.Text.Json;
using NorvoNo.Core.Auth;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvoNo.Api;

/// <summary>
/// Calls the server's OAuth2 token endpoint: authorization-code exchange (with the PKCE
/// verifier) and refresh. Every failure is a <see cref="BrowserLoginException"/>: no answer is
/// Network, a timeout OperationCancelled, an error status TokenExchangeFailed with the status and
/// the OAuth2 <c>error</c> code, and a success without the needed tokens InvalidTokenResponse.
/// </summary>
public sealed class OAuth2TokenClient : IOAuth2TokenClient
{
    private readonly HttpClient _http;
    private readonly BrowserLoginOptions _options;
    private readonly ILogger<OAuth2TokenClient> _logger;

    public OAuth2TokenClient(HttpClient http, IOptions<BrowserLoginOptions> options, ILogger<OAuth2TokenClient> logger)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>A sign-in needs the access token, the refresh token and the expiry.</summary>
    public Task<OAuth2TokenResponse> ExchangeCodeAsync(string code, string codeVerifier, string redirectUri, CancellationToken ct = default) =>
        RequestAsync(
            new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
                ["code_verifier"] = codeVerifier,
                ["client_id"] = BrowserLoginOptions.ClientId,
            },
            fullSet: true,
            ct);

    /// <summary>A refresh needs only the access token; an absent refresh token keeps the old one.</summary>
    public Task<OAuth2TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct = default) =>
        RequestAsync(
            new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = BrowserLoginOptions.ClientId,
            },
            fullSet: false,
            ct);

    private async Task<OAuth2TokenResponse> RequestAsync(Dictionary<string, string> form, bool fullSet, CancellationToken ct)
    {
        // Resolved before any network call, so a disallowed server address fails with
        // InvalidServerUrl first.
        var endpoint = _options.ResolveEndpoint(BrowserLoginOptions.TokenPath);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Either the caller's token or the timeout (30 seconds by default) cancels both the post
        // and the body read.
        timeout.CancelAfter(_options.TokenRequestTimeout);

        int status;
        string body;
        try
        {
            // FormUrlEncodedContent escapes the form values, for example the '/' and ':' of the
            // redirect URI.
            using var content = new FormUrlEncodedContent(form);
            using var response = await _http.PostAsync(endpoint, content, timeout.Token).ConfigureAwait(false);
            status = (int)response.StatusCode;
            // The body is read for every status, so error answers can be searched for their OAuth2
            // error code.
            body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This filter must come before the general catch below, which would otherwise report
            // the caller's own cancellation as a timeout.
            throw;
        }
        catch (OperationCanceledException ex)
        {
            _logger.LogWarning("The token request ({Grant}) timed out", form["grant_type"]);
            // With the caller's token still live, only the timeout source can have cancelled the
            // request.
            throw new BrowserLoginException(BrowserLoginFailure.OperationCancelled, "The token request timed out.", innerException: ex);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "The token endpoint could not be reached ({Grant})", form["grant_type"]);
            throw new BrowserLoginException(BrowserLoginFailure.Network, "Could not reach the token endpoint.", innerException: ex);
        }

        // Stays null for a body that is not a JSON object. ReadString and the expires_in check
        // then find no fields.
        JsonElement? json = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Cloned so the element stays usable after doc is disposed at the end of this block.
            json = doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            // A body that is not JSON carries no OAuth2 fields.
        }

        // Any non-2xx status is refused. For example, 400 with {"error":"invalid_grant"} becomes
        // TokenExchangeFailed carrying 400 and invalid_grant, and a non-JSON 502 carries 502 and
        // no error.
        if (status is < 200 or > 299)
        {
            var error = ReadString(json, "error");
            _logger.LogWarning("The token endpoint refused the {Grant} request (HTTP {Status}, {Error})", form["grant_type"], status, error ?? "(none)");
            throw new BrowserLoginException(
                BrowserLoginFailure.TokenExchangeFailed,
                $"The token endpoint answered HTTP {status}" + (error is null ? "." : $" ({error})."),
                status,
                error);
        }

        var accessToken = ReadString(json, "access_token");
        var refreshToken = ReadString(json, "refresh_token");
        // expires_in must be a positive whole JSON number. 3600 gives one hour, while 0, -5,
        // 3600.5 or the string "3600" give null.
        TimeSpan? expiresIn = json is { } root && root.TryGetProperty("expires_in", out var e)
            && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : null;
        // For a refresh, an answer holding only an access token passes, with refreshToken and
        // expiresIn left null.
        if (accessToken is null || (fullSet && (refreshToken is null || expiresIn is null)))
        {
            _logger.LogWarning("The token endpoint's answer to the {Grant} request lacks a token or its lifetime", form["grant_type"]);
            throw new BrowserLoginException(
                BrowserLoginFailure.InvalidTokenResponse,
                "The token endpoint's answer lacks a token or its lifetime.",
                status);
        }

        // The refresh token and lifetime may be null here only on a refresh.
        return new OAuth2TokenResponse(accessToken, refreshToken, expiresIn);
    }

    /// <summary>
    /// Returns a property only when it is a non-empty JSON string. An empty, missing or non-string
    /// value gives null, so an empty access_token counts as absent.
    /// </summary>
    private static string? ReadString(JsonElement? json, string name) =>
        json is { } root && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(value.GetString())
            ? value.GetString()
            : null;
}
