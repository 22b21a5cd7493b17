/*
 * Registers OpenTelemetry tracing and metrics, with OTLP export over HTTP/protobuf, but only when
 * the OTEL_ENABLED environment variable allows it. Endpoint and environment come from
 * configuration, with defaults, and every span and metric carries the service name, version,
 * machine name and environment.
 */
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using NorvoNo.Core.Telemetry;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NorvoNo.App.Telemetry;

/// <summary>Registers OpenTelemetry tracing and metrics on the Windows desktop host.</summary>
public static class TelemetryConfiguration
{
    /// <summary>
    /// Also used as the trace source and meter name, so only activities and meters created under
    /// this exact name are exported.
    /// </summary>
    private const string ServiceName = "norvono-windows";

    public static IServiceCollection AddEvmetoTelemetry(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Matches "true" in any letter case; when the variable is unset or has any other value,
        // nothing is registered and the collection is returned unchanged.
        if (!string.Equals(
                Environment.GetEnvironmentVariable("OTEL_ENABLED"),
                "true",
                StringComparison.OrdinalIgnoreCase))
        {
            return services;
        }

        var otlpEndpoint = configuration["Telemetry:OtlpEndpoint"] ?? "https://otel.example";
        var environment = configuration["Telemetry:Environment"] ?? "production";
        var version = typeof(TelemetryConfiguration).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";
        var resourceAttributes = new Dictionary<string, object>
        {
            ["deployment.environment"] = environment,
            ["service.instance.id"] = Environment.MachineName,
            ["os.type"] = "windows"
        };

        services.AddOpenTelemetry()
            .ConfigureResource(resource => resource
                .AddService(serviceName: ServiceName, serviceVersion: version)
                .AddAttributes(resourceAttributes))
            .WithTracing(tracing => tracing
                .AddSource(ServiceName)
                .AddHttpClientInstrumentation(opts =>
                {
                    // Outgoing HTTP calls are traced only when ShouldTrace accepts their URI; the
                    // metrics instrumentation below has no such filter.
                    opts.FilterHttpRequestMessage = req =>
                        TelemetryRequestFilter.ShouldTrace(req.RequestUri);
                })
                .AddOtlpExporter(o =>
                {
                    o.Endpoint = new Uri(otlpEndpoint + "/v1/traces");
                    o.Protocol = OtlpExportProtocol.HttpProtobuf;
                }))
            .WithMetrics(metrics => metrics
                .AddMeter(ServiceName)
                .AddHttpClientInstrumentation()
                .AddOtlpExporter(o =>
                {
                    o.Endpoint = new Uri(otlpEndpoint + "/v1/metrics");
                    o.Protocol = OtlpExportProtocol.HttpProtobuf;
                }));

        return services;
    }
}
