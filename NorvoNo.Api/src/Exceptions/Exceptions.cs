/*
 * Exception hierarchy for API errors. The base type holds an optional HTTP status and request URI.
 * Sealed subclasses fix the status at 401, 403, 404 or 400, accept any status for server errors,
 * or leave it null for network failures. Callers can catch the base type to handle every case, or
 * a subclass to handle one.
 */
namespace NorvoNo.Api.Exceptions;

/// <summary>
/// Feil fra evmeto-api. Inneholder HTTP-statuskode når tilgjengelig.
/// </summary>
public class EvmetoApiException : Exception
{
    /// <summary>
    /// Null when no HTTP response was received, as in the network-failure subclass.
    /// </summary>
    public int? StatusCode { get; }
    public Uri? RequestUri { get; }

    public EvmetoApiException(string message, int? statusCode = null, Uri? requestUri = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        RequestUri = requestUri;
    }
}

/// <summary>Token mangler eller er utgått (401).</summary>
public sealed class EvmetoAuthException : EvmetoApiException
{
    public EvmetoAuthException(string message, Uri? requestUri = null) : base(message, 401, requestUri) { }
}

/// <summary>Bruker har ikke tilgang (403).</summary>
public sealed class EvmetoForbiddenException : EvmetoApiException
{
    public EvmetoForbiddenException(string message, Uri? requestUri = null) : base(message, 403, requestUri) { }
}

/// <summary>Resurs finnes ikke (404).</summary>
public sealed class EvmetoNotFoundException : EvmetoApiException
{
    public EvmetoNotFoundException(string message, Uri? requestUri = null) : base(message, 404, requestUri) { }
}

/// <summary>Valideringsfeil (400).</summary>
public sealed class EvmetoValidationException : EvmetoApiException
{
    public EvmetoValidationException(string message, Uri? requestUri = null) : base(message, 400, requestUri) { }
}

/// <summary>Server-feil (5xx).</summary>
public sealed class EvmetoServerException : EvmetoApiException
{
    /// <summary>
    /// The status is a parameter here so that any 5xx code is kept. Among the subclasses, only this
    /// one and the network one accept an inner exception.
    /// </summary>
    public EvmetoServerException(string message, int statusCode, Uri? requestUri = null, Exception? innerException = null)
        : base(message, statusCode, requestUri, innerException) { }
}

/// <summary>Nettverksfeil, timeout eller DNS-feil før noe HTTP-svar.</summary>
public sealed class EvmetoNetworkException : EvmetoApiException
{
    public EvmetoNetworkException(string message, Uri? requestUri = null, Exception? innerException = null)
        : base(message, null, requestUri, innerException) { }
}
