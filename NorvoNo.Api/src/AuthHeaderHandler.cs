using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using NorvoNo.Core.Auth;

namespace NorvoNo.Api;

/// <summary>
/// Puts the bearer credential from <see cref="IAccessTokenProvider"/> on every Evmeto API request.
/// After a 401 it asks the provider to refresh, naming the exact token that was rejected, and
/// sends the request once more when the provider says a newer token exists. Exceptions of the
/// provider (such as <see cref="SessionExpiredException"/>) reach the caller unchanged.
/// </summary>
public sealed class AuthHeaderHandler : DelegatingHandler
{
    private readonly IAccessTokenProvider _tokenProvider;
    private readonly ILogger<AuthHeaderHandler> _logger;

    public AuthHeaderHandler(IAccessTokenProvider tokenProvider, ILogger<AuthHeaderHandler> logger)
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await _tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        SetBearer(request, token);

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized || string.IsNullOrEmpty(token))
            return response;

        _logger.LogDebug("401 from {Path} with token {Token}; asking for a refresh",
            request.RequestUri?.AbsolutePath, SecretMask.Describe(token));
        if (!await _tokenProvider.TryRefreshAfterUnauthorizedAsync(token, cancellationToken).ConfigureAwait(false))
            return response;

        // Exactly one retry, with whatever the provider now holds.
        response.Dispose();
        var fresh = await _tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        SetBearer(request, fresh);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private static void SetBearer(HttpRequestMessage request, string? token) =>
        request.Headers.Authorization = string.IsNullOrEmpty(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
}
