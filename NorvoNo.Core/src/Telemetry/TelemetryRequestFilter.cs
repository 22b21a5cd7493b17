namespace NorvoNo.Core.Telemetry;

/// <summary>
/// Filtering for HttpClientInstrumentation: blocks own OTel and GCS telemetry traffic.
/// </summary>
public static class TelemetryRequestFilter
{
    /// <summary>
    /// Determines whether an HTTP request should be traced by HttpClientInstrumentation.
    /// Blocks OTel and GCS telemetry traffic to avoid contaminating application traces.
    /// </summary>
    public static bool ShouldTrace(Uri? requestUri)
    {
        // A request without a URI is traced.
        if (requestUri is null)
            return true;

        var host = requestUri.Host;

        // A substring match on the host skips any host containing "otel" or "storage", not only
        // the telemetry endpoints.
        if (host.Contains("otel", StringComparison.OrdinalIgnoreCase))
            return false;

        if (host.Contains("storage", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }
}
