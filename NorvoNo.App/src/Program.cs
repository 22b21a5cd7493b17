/*
 * Sets up logging, configuration and dependency injection for the NorvoNo command-line app, then
 * hands control to the CLI. A bootstrap Serilog logger writes to the console, a rolling JSON file
 * and, when OTEL_ENABLED is set, an OTLP log endpoint. The host then replaces that logger with one
 * built from the final configuration, which is layered from embedded defaults, JSON files and
 * EVMETO_ environment variables. The same configuration feeds the service registrations for the
 * API, storage, NATS, sync and onboarding services. The built host goes to CommandBuilder, whose
 * result becomes the exit code, and logs are flushed on every exit path.
 */
using System.Diagnostics;
using System.Reflection;
using NorvoNo.App.Cli;
using NorvoNo.App.Telemetry;
using NorvoNo.Api;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Events;
using NorvoNo.Core.Onboarding;
using NorvoNo.Core.Configuration;
using NorvoNo.Core.Network;
using NorvoNo.Core.Services;
using NorvoNo.Core.Sync;
using NorvoNo.Interop;
using NorvoNo.Interop.CldApi;
using NorvoNo.Nats;
using NorvoNo.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Formatting.Compact;

namespace NorvoNo.App;

internal class Program
{
    /// <summary>
    /// Returns the CLI's exit code, or 1 when any exception escapes host building or command
    /// invocation; the finally block flushes logs on both paths.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        // Setup Serilog with OpenTelemetry
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Evmeto", "Files");
        // The log folder must exist before the file sink opens norvono-.json, which rolls daily as
        // norvono-YYYYMMDD.json (the name `logs` looks for) and keeps 7 files of at most 1 GiB each.
        Directory.CreateDirectory(Path.Combine(appDataPath, "logs"));

        // Check if OpenTelemetry is enabled
        var otelEnabled = string.Equals(
            Environment.GetEnvironmentVariable("OTEL_ENABLED"), "true", StringComparison.OrdinalIgnoreCase);
        // Read straight from the environment because configuration is not built yet; the double
        // underscore matches the EVMETO_ prefix mapping to Telemetry:OtlpEndpoint used later.
        var otlpEndpoint = Environment.GetEnvironmentVariable("EVMETO_Telemetry__OtlpEndpoint")
            ?? "https://otel.telemetry.example";
        // Falls back to "production" when unset; this value and the endpoint above are reused as
        // fallbacks inside the host's logger callback.
        var otelEnvironment = Environment.GetEnvironmentVariable("EVMETO_Telemetry__Environment")
            ?? "production";

        // Bootstrap pipeline: Information and above, with Microsoft, HTTP client and NATS
        // categories raised to Warning; the console template prints HH:mm:ss time and a
        // three-letter upper-case level.
        var logBuilder = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("NATS", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithMachineName()
            .Enrich.WithProcessId()
            .Enrich.WithThreadId()
            .Enrich.WithProperty("Application", "norvono-windows")
            .WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                new RenderedCompactJsonFormatter(),
                Path.Combine(appDataPath, "logs", "norvono-.json"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 1_073_741_824);

        // OTEL_ENABLED is compared case-insensitively to "true", so "TRUE" enables export but "1"
        // or "yes" do not.
        if (otelEnabled)
        {
            logBuilder.WriteTo.OpenTelemetry(opts =>
            {
                // The logs path is appended to the base, so an endpoint value E is sent to
                // E/v1/logs.
                opts.Endpoint = otlpEndpoint + "/v1/logs";
                opts.Protocol = Serilog.Sinks.OpenTelemetry.OtlpProtocol.HttpProtobuf;
                // These resource attributes tag every exported record with service, environment,
                // machine and OS, and the host logger below sets the same ones.
                opts.ResourceAttributes = new Dictionary<string, object>
                {
                    ["service.name"] = "norvono-windows",
                    ["deployment.environment"] = otelEnvironment,
                    ["service.instance.id"] = Environment.MachineName,
                    ["os.type"] = "windows",
                };
            });
        }

        // A bootstrap logger can be replaced in place by UseSerilog later, so logging before the
        // host is built, and in the catch block, still reaches these sinks.
        Log.Logger = logBuilder.CreateBootstrapLogger();

        // The try covers host building as well as CLI invocation, so a failure while reading
        // configuration or registering services is still logged as fatal.
        try
        {
            // Build the host for DI and configuration
            var host = Host.CreateDefaultBuilder(args)
                .UseSerilog((ctx, services, config) =>
                {
                    // Re-create the full logger with DI services
                    config.ReadFrom.Configuration(ctx.Configuration)
                          .ReadFrom.Services(services)
                          .Enrich.FromLogContext()
                          .Enrich.WithMachineName()
                          .Enrich.WithProcessId()
                          .Enrich.WithThreadId()
                          .Enrich.WithProperty("Application", "norvono-windows")
                          .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                          .MinimumLevel.Override("System.Net.Http", Serilog.Events.LogEventLevel.Warning)
                          .MinimumLevel.Override("System.CommandLine", Serilog.Events.LogEventLevel.Warning)
                          .MinimumLevel.Override("NATS", Serilog.Events.LogEventLevel.Warning)
                          .WriteTo.Console(
                              outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

                    // Uses the same path, rolling and retention settings as the bootstrap sink, so
                    // both loggers write to one set of daily files.
                    config.WriteTo.File(
                        new RenderedCompactJsonFormatter(),
                        Path.Combine(appDataPath, "logs", "norvono-.json"),
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: 7,
                        fileSizeLimitBytes: 1_073_741_824);

                    // The switch still comes from the process environment only, so setting
                    // OTEL_ENABLED in a JSON file has no effect; only the endpoint and environment
                    // name are read from configuration.
                    if (otelEnabled)
                    {
                        // Configuration values win over the environment-derived defaults here,
                        // because the full configuration (files plus EVMETO_ variables) is only
                        // available once the host is built.
                        var endpoint = ctx.Configuration["Telemetry:OtlpEndpoint"] ?? otlpEndpoint;
                        var env = ctx.Configuration["Telemetry:Environment"] ?? otelEnvironment;
                        config.WriteTo.OpenTelemetry(opts =>
                        {
                            opts.Endpoint = endpoint + "/v1/logs";
                            opts.Protocol = Serilog.Sinks.OpenTelemetry.OtlpProtocol.HttpProtobuf;
                            opts.ResourceAttributes = new Dictionary<string, object>
                            {
                                ["service.name"] = "norvono-windows",
                                ["deployment.environment"] = env,
                                ["service.instance.id"] = Environment.MachineName,
                                ["os.type"] = "windows",
                            };
                        });
                    }
                })
                .ConfigureAppConfiguration((ctx, config) =>
                {
                    // Embedded resources (lowest priority)
                    var assembly = typeof(Program).Assembly;
                    // When no resource has exactly this name the stream is null and the step is
                    // skipped, so missing embedded defaults are not an error.
                    var embeddedAppSettings = assembly.GetManifestResourceStream("appsettings.json");
                    if (embeddedAppSettings is not null)
                        config.AddJsonStream(embeddedAppSettings);

                    // Later sources override earlier ones: embedded defaults, then the file beside
                    // the app, then the environment-specific file, then the per-user config.json,
                    // and finally EVMETO_-prefixed environment variables.
                    config.AddJsonFile("appsettings.json", optional: true)
                          .AddJsonFile($"appsettings.{ctx.HostingEnvironment.EnvironmentName}.json", optional: true)
                          .AddJsonFile(Path.Combine(appDataPath, "config.json"), optional: true)
                          .AddEnvironmentVariables("EVMETO_");
                })
                .ConfigureServices((ctx, services) =>
                {
                    // Telemetry (traces + metrics via OTLP + ActivitySource pipeline)
                    services.AddEvmetoTelemetry(ctx.Configuration);

                    // Interop — credential store
                    services.AddSingleton<ICredentialStore, WindowsCredentialStore>();

                    // API client
                    services.AddEvmetoApiClient(opts =>
                    {
                        // Uses the same fallback URL as NorvoNoOptions.ApiBaseUrl; timeouts are
                        // fixed in code at 30 seconds for ordinary calls and 300 seconds for
                        // uploads, not read from configuration.
                        opts.BaseUrl = ctx.Configuration["Evmeto:ApiBaseUrl"] ?? "https://prd.evmeto.example";
                        opts.TimeoutSeconds = 30;
                        opts.UploadTimeoutSeconds = 300;
                    });

                    // Browser-based login client
                    services.AddEvmetoBrowserLogin(opts =>
                    {
                        // Reads the same key with the same fallback as the API client, so login
                        // and API calls target one server unless the key is set.
                        opts.BaseUrl = ctx.Configuration["Evmeto:ApiBaseUrl"] ?? "https://prd.evmeto.example";
                    });

                    // Storage
                    var dbPath = Path.Combine(appDataPath, "state.db");
                    // The state database sits in the same per-user folder as the logs and
                    // config.json.
                    services.AddEvmetoLocalStore(dbPath);

                    // Interop services
                    services.AddSingleton<ISyncRootRegistrar, SyncRootRegistrar>();
                    services.AddSingleton<IPackageDetector, WindowsPackageDetector>();
                    // A factory is needed because WindowsAutoStartService takes a path string that
                    // the container cannot supply.
                    services.AddSingleton<IAutoStartService>(sp =>
                    {
                        var detector = sp.GetRequiredService<IPackageDetector>();
                        // The auto-start target is NorvoNo.UI.exe in this process's own folder, so
                        // both executables must be installed side by side.
                        var appPath = Path.Combine(
                            Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!,
                            "NorvoNo.UI.exe");
                        var logger = sp.GetRequiredService<ILogger<WindowsAutoStartService>>();
                        return new WindowsAutoStartService(detector, appPath, logger);
                    });
                    services.AddSingleton<INetworkMonitor, WindowsNetworkMonitor>();

                    // Event bus and config change notification (must be registered before pipeline hosted service)
                    services.AddSingleton<IConfigChangeNotifier, ConfigChangeNotifier>();
                    services.AddSingleton<ISyncEventBus, SyncEventBus>();

                    // CldApi client
                    services.AddSingleton<ICldApiClient, CldApiClient>();

                    // NATS subscriber
                    services.AddEvmetoNatsSubscriber(opts =>
                    {
                        // Nats:Url takes precedence over Evmeto:NatsUrl, and the websocket
                        // default is used only when both are absent.
                        opts.Url = ctx.Configuration["Nats:Url"]
                            ?? ctx.Configuration["Evmeto:NatsUrl"]
                            ?? "wss://nats.evmeto.example";
                        // Defaults the NATS username when Nats:Username is absent; the URL
                        // precedence is described above.
                        opts.Username = ctx.Configuration["Nats:Username"] ?? "norvono-windows";
                    });

                    // Core sync services
                    services.AddSingleton<PathItemIdMapper>();
                    services.AddSingleton<SyncRootRegistry>();
                    services.AddSingleton<NatsEventHandler>();
                    services.AddSingleton<IFileHasher, StreamingFileHasher>();
                    services.AddSingleton<ConflictDetector>();
                    // Built by a factory so the upload HttpClient and the concurrency limit can be
                    // passed in; dependencies fetched with GetService become null when not
                    // registered, while GetRequiredService throws.
                    services.AddSingleton<UploadPipeline>(sp =>
                    {
                        // Dedicated HttpClient for uploads with a 30 min timeout.
                        var uploadHttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                        // Runs synchronously the first time UploadPipeline is resolved, because DI
                        // factories cannot be async; MaxConcurrentUploads is read once here as the
                        // starting limit.
                        var config = sp.GetRequiredService<IConfigService>().GetConfigAsync().GetAwaiter().GetResult();
                        return new UploadPipeline(
                            api: sp.GetRequiredService<IEvmetoApi>(),
                            queue: sp.GetRequiredService<IUploadQueue>(),
                            hasher: sp.GetRequiredService<IFileHasher>(),
                            store: sp.GetRequiredService<ILocalStore>(),
                            conflictDetector: sp.GetRequiredService<ConflictDetector>(),
                            storageHttpClient: uploadHttpClient,
                            logger: sp.GetRequiredService<ILogger<UploadPipeline>>(),
                            placeholderConverter: sp.GetService<IPlaceholderConverter>(),
                            networkMonitor: sp.GetService<INetworkMonitor>(),
                            configChangeNotifier: sp.GetService<IConfigChangeNotifier>(),
                            eventBus: sp.GetService<ISyncEventBus>(),
                            initialMaxConcurrent: config.MaxConcurrentUploads);
                    });
                    // Binds StorageOptions from its own section name, so CallbackDispatcher
                    // receives the bound values through IOptions.
                    services.AddOptions<StorageOptions>().BindConfiguration(StorageOptions.SectionName);
                    services.AddSingleton<CallbackDispatcher>(sp => new CallbackDispatcher(
                        cldApi: sp.GetRequiredService<ICldApiClient>(),
                        logger: sp.GetRequiredService<ILogger<CallbackDispatcher>>(),
                        hasher: sp.GetRequiredService<IFileHasher>(),
                        uploadQueue: sp.GetRequiredService<IUploadQueue>(),
                        storageOptions: sp.GetRequiredService<IOptions<StorageOptions>>()));
                    // Reliable-sync infrastructure.
                    services.AddSingleton<ReliableSyncOptions>(_ => new ReliableSyncOptions
                    {
                        DeltaPollInterval = TimeSpan.TryParse(
                            ctx.Configuration["ReliableSync:DeltaPollInterval"], out var dpi)
                            ? dpi
                            : TimeSpan.FromMinutes(2),
                    });
                    // The ReliableSyncOptions registered above parse
                    // ReliableSync:DeltaPollInterval with TimeSpan.TryParse, so "00:05:00" gives
                    // five minutes, while a missing or malformed value gives two minutes.
                    services.AddSingleton<ReliableSyncCoordinator>();
                    // Named client with a 30-minute timeout; SyncEngine receives
                    // IHttpClientFactory and can create clients under this name.
                    services.AddHttpClient("storage-transfer", c =>
                        c.Timeout = TimeSpan.FromMinutes(30));

                    // Hydration service and sync engine (depends on CallbackDispatcher)
                    services.AddSingleton<IPlaceholderConverter, PlaceholderConverter>();
                    // Resolution is lazy, so IPlaceholderConverter, registered just above, and
                    // IUploadQueue are found whatever their registration order. The optional
                    // placeholder converter and logger factory come through GetService and may be
                    // null.
                    services.AddSingleton<SyncEngine>(sp => new SyncEngine(
                        api: sp.GetRequiredService<IEvmetoApi>(),
                        store: sp.GetRequiredService<ILocalStore>(),
                        cldApi: sp.GetRequiredService<ICldApiClient>(),
                        dispatcher: sp.GetRequiredService<CallbackDispatcher>(),
                        mapper: sp.GetRequiredService<PathItemIdMapper>(),
                        syncRootRegistry: sp.GetRequiredService<SyncRootRegistry>(),
                        logger: sp.GetRequiredService<ILogger<SyncEngine>>(),
                        coordinator: sp.GetRequiredService<ReliableSyncCoordinator>(),
                        httpClientFactory: sp.GetRequiredService<IHttpClientFactory>(),
                        placeholderConverter: sp.GetService<IPlaceholderConverter>(),
                        loggerFactory: sp.GetService<ILoggerFactory>(),
                        uploadQueue: sp.GetRequiredService<IUploadQueue>()));
                    // Hosted services run only when the host is started, and they start in
                    // registration order, so the upload pipeline starts before the network
                    // monitor.
                    services.AddHostedService<UploadPipelineHostedService>();
                    services.AddHostedService<NetworkMonitorHostedService>();
                    services.AddSingleton<IHydrationService, HydrationService>();

                    // Onboarding
                    services.AddSingleton<OnboardingService>();
                    // Forwards the interface to the concrete singleton so both resolve to one
                    // OnboardingService instance; a separate type mapping would create a second
                    // instance with its own state.
                    services.AddSingleton<IOnboardingService>(sp =>
                        sp.GetRequiredService<OnboardingService>());
                })
                .Build();

            // Invoke the CLI
            var rootCommand = CommandBuilder.Build(host);
            // Parses the raw arguments and runs the matched command with the shared invocation
            // settings; the command's integer result becomes the process exit code.
            return await rootCommand.Parse(args).InvokeAsync(CommandBuilder.InvocationConfig);
        }
        catch (Exception ex)
        {
            // Goes to whichever logger is current, which is the bootstrap logger if host building
            // failed and the host's logger otherwise.
            Log.Fatal(ex, "NorvoNo terminated unexpectedly");
            return 1;
        }
        finally
        {
            // Flushes buffered file and OTLP sinks before the process exits, including after a
            // fatal error.
            await Log.CloseAndFlushAsync();
        }
    }
}
