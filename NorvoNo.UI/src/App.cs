using NorvoNo.Api;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Configuration;
using NorvoNo.Core.Events;
using NorvoNo.Core.Network;
using NorvoNo.Core.Onboarding;
using NorvoNo.Core.Services;
using NorvoNo.Core.Sync;
using NorvoNo.Interop;
using NorvoNo.Interop.CldApi;
using NorvoNo.Nats;
using NorvoNo.Storage;
using NorvoNo.UI.Services;
using NorvoNo.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace NorvoNo.UI;

public partial class App : Application
{
    private IHost? _host;
    private SingleInstanceGuard? _instanceGuard;

    protected override async void OnStartup(StartupEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnStartup(e);

        // Brand accent color = teal #00695c. Applied before the theme
        // dictionaries merge so the resources that consume the accent
        // pick it up.
        ApplicationAccentColorManager.Apply(Color.FromRgb(0x00, 0x69, 0x5C),
            ApplicationTheme.Unknown, false, false);
        // Unknown lets the theme follow the system setting. Mica is applied as the window
        // backdrop.
        ApplicationThemeManager.Apply(ApplicationTheme.Unknown,
            Wpf.Ui.Controls.WindowBackdropType.Mica,
            updateAccent: true);

        // The theme dictionaries are merged before the controls dictionary, so the control styles
        // resolve the theme and accent resources added here.
        Current.Resources.MergedDictionaries.Add(new Wpf.Ui.Markup.ThemesDictionary
        {
            Theme = ApplicationTheme.Unknown,
        });
        Current.Resources.MergedDictionaries.Add(new Wpf.Ui.Markup.ControlsDictionary());

        var args = e.Args;
        // The flag match is case-insensitive, so "--Minimized" also starts minimized. This is
        // typically how the auto-start entry launches the app.
        var startMinimized = args.Contains("--minimized", StringComparer.OrdinalIgnoreCase);

        // Resolve AppData paths for logs and the local state store
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Logs and the state database share this per-user folder, which is created before logging
        // starts.
        var appDataPath = Path.Combine(localAppData, "Evmeto", "Files");
        // State database with a fixed name.
        var dbPath = Path.Combine(appDataPath, "state.db");

        // Pre-host bootstrap logger for single instance guard
        Directory.CreateDirectory(Path.Combine(appDataPath, "logs"));
        // This logger writes to the same rolling file as the host logger. That way, the guard's
        // messages are still recorded when startup stops early. Files roll daily or at 1 GiB, and
        // 7 are kept.
        var bootstrapLogger = new LoggerConfiguration()
            .WriteTo.File(new Serilog.Formatting.Compact.RenderedCompactJsonFormatter(),
                path: Path.Combine(appDataPath, "logs", "norvono-.json"),
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 1_073_741_824,
                rollingInterval: RollingInterval.Day,
                shared: true)
            .CreateLogger();

        // dispose: true closes the bootstrap logger and its file when this factory is disposed at
        // the end of startup, once the host logger has taken over.
        using var bootstrapLoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(b => b.AddSerilog(bootstrapLogger, dispose: true));
        _instanceGuard = new SingleInstanceGuard(appDataPath, bootstrapLoggerFactory.CreateLogger<SingleInstanceGuard>());
        // The check runs before the host is built. A second copy therefore exits without opening
        // the state database or starting any sync services.
        if (!_instanceGuard.TryAcquire())
        {
            // Another instance is already running
            MessageBox.Show(
                "NorvoNo is already running.\n\nCheck the system tray for the existing instance.",
                "NorvoNo",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Shutdown triggers OnExit, which runs even though no host was built in this path.
            Shutdown();
            return;
        }

        _host = Host.CreateDefaultBuilder(args)
            .UseSerilog((ctx, loggerConfig) => loggerConfig
                .ReadFrom.Configuration(ctx.Configuration)
                .Enrich.FromLogContext()
                .Enrich.WithThreadId()
                .Enrich.WithProcessId()
                .WriteTo.File(new Serilog.Formatting.Compact.RenderedCompactJsonFormatter(),
                    path: Path.Combine(appDataPath, "logs", "norvono-.json"),
                    retainedFileCountLimit: 7,
                    fileSizeLimitBytes: 1_073_741_824,
                    rollingInterval: RollingInterval.Day,
                    shared: true)
                .WriteTo.Console(
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"))
            .ConfigureAppConfiguration((ctx, config) =>
            {
                // The embedded appsettings.json is added first, so a loose file next to the exe,
                // and then the environment-specific file, override its values. Later sources win,
                // so environment variables and the command line are added again last.
                var embeddedStream = typeof(App).Assembly
                    .GetManifestResourceStream("appsettings.json");
                if (embeddedStream is not null)
                {
                    config.AddJsonStream(embeddedStream);
                }
                // Both files are optional, so a missing file is not an error. reloadOnChange is
                // false, so edits take effect only after a restart.
                config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                    .AddJsonFile($"appsettings.{ctx.HostingEnvironment.EnvironmentName}.json", optional: true, reloadOnChange: false)
                    .AddEnvironmentVariables()
                    .AddCommandLine(args);
            })
            .ConfigureServices((ctx, services) => ConfigureServices(ctx, services, appDataPath, dbPath))
            .Build();

        _host.Start();

        // Refresh the auto-start entry so it points at the current exe,
        // e.g. after the install folder moved. Refresh-only: nothing is
        // written unless auto-start is already enabled.
        try
        {
            var autoStart = _host.Services.GetRequiredService<IAutoStartService>();
            // Only an already-enabled entry is rewritten, so a user who turned auto-start off is
            // never re-enrolled.
            var state = await autoStart.GetStateAsync();
            if (state == AutoStartState.Enabled)
            {
                await autoStart.EnableAsync();
            }
        }
        catch (Exception ex)
        {
            // A failed refresh is logged and startup continues. Auto-start problems must not stop
            // sync.
            _host.Services.GetRequiredService<ILogger<App>>()
                .LogWarning(ex, "Could not refresh auto-start registry entry on startup");
        }

        // Backfill namespace CLSID entries for older installs. Idempotent,
        // safe to run on every startup.
        try
        {
            var onboarding = _host.Services.GetRequiredService<IOnboardingService>();
            // Failures are logged and ignored, so a partial retrofit is retried on the next start.
            await onboarding.RetrofitNamespaceClsidsAsync();
        }
        catch (Exception ex)
        {
            _host.Services.GetRequiredService<ILogger<App>>()
                .LogWarning(ex, "Could not retrofit namespace CLSID entries on startup");
        }

        var nav = _host.Services.GetRequiredService<NavigationService>();

        // When the browser sign-in session expires, show the sign-in window
        // with a toast explaining why.
        var tokenProviderForExpiry = _host.Services.GetRequiredService<IAccessTokenProvider>();
        // The event may be raised off the UI thread, so handling is marshalled through the
        // Dispatcher before touching windows.
        tokenProviderForExpiry.SessionExpired += (_, _) =>
            Dispatcher.InvokeAsync(() => OnBrowserSessionExpired(nav));

        // The returned task is not awaited, so OnStartup returns while the first window is still
        // being shown.
        nav.ShowInitialWindowAsync(startMinimized);
    }

    private void OnBrowserSessionExpired(NavigationService nav)
    {
        var logger = _host!.Services.GetRequiredService<ILogger<App>>();
        logger.LogWarning("Browser sign-in session expired, asking the user to sign in again");
        try
        {
            // The toast is best effort. If it fails, the sign-in window still opens below.
            _host.Services.GetRequiredService<IToastNotificationService>()
                .ShowSecurityWarning(
                    "NorvoNo - sign in again",
                    SessionExpiredException.DefaultMessage);
        }
        catch (Exception toastEx)
        {
            logger.LogWarning(toastEx, "Could not show the session-expired toast");
        }
        nav.ShowOnboardingWindow();
    }

    private static void ConfigureServices(
        HostBuilderContext ctx,
        IServiceCollection services,
        string appDataPath,
        string dbPath)
    {
        // Local store
        services.AddEvmetoLocalStore(dbPath);

        // Windows credential store
        services.AddSingleton<ICredentialStore>(sp => new WindowsCredentialStore(
            sp.GetRequiredService<ILogger<WindowsCredentialStore>>(),
            () => CredentialFallbackWarner.HandleFallbackAsync(
                sp.GetRequiredService<IConfigService>(),
                sp.GetRequiredService<IToastNotificationService>())));

        // Windows interop - CldApi
        services.AddSingleton<ISyncRootRegistrar, SyncRootRegistrar>();

        // Package detection, used by the auto-start service
        services.AddSingleton<IPackageDetector, WindowsPackageDetector>();

        // Auto-start service
        services.AddSingleton<IAutoStartService>(sp => new WindowsAutoStartService(
            sp.GetRequiredService<IPackageDetector>(),
            uiExecutablePath: System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!,
            sp.GetRequiredService<ILogger<WindowsAutoStartService>>()));

        // Network monitor
        services.AddSingleton<INetworkMonitor, WindowsNetworkMonitor>();

        // Config change notifier
        services.AddSingleton<IConfigChangeNotifier, ConfigChangeNotifier>();

        // Sync event bus
        services.AddSingleton<ISyncEventBus, SyncEventBus>();

        // API client (direct Evmeto API)
        services.AddEvmetoApiClient(opts =>
        {
            // The API client and the browser sign-in read the same key, so they always target the
            // same base URL.
            opts.BaseUrl = ctx.Configuration["Evmeto:ApiBaseUrl"] ?? "https://prd.evmeto.example";
            opts.TimeoutSeconds = 30;
            opts.UploadTimeoutSeconds = 300;
        });

        // Browser sign-in
        services.AddEvmetoBrowserLogin(opts =>
        {
            opts.BaseUrl = ctx.Configuration["Evmeto:ApiBaseUrl"] ?? "https://prd.evmeto.example";
        });

        // NATS subscriber (real-time file change events from server)
        services.AddEvmetoNatsSubscriber(opts =>
        {
            // Nats:Url takes precedence over Evmeto:NatsUrl, and the built-in address is used
            // only when both are absent.
            opts.Url = ctx.Configuration["Nats:Url"]
                ?? ctx.Configuration["Evmeto:NatsUrl"]
                ?? "wss://nats.evmeto.example";
            opts.Username = ctx.Configuration["Nats:Username"] ?? "norvono-windows";
        });

        // CldApi client
        services.AddSingleton<ICldApiClient, CldApiClient>();

        // Nested sync root checker
        services.AddSingleton<INestedSyncRootChecker, WindowsNestedSyncRootChecker>();

        // Sync engine components
        services.AddSingleton<PathItemIdMapper>();
        // These sync engine parts are singletons, so the engine, dispatcher and pipeline share one
        // path map and one root registry.
        services.AddSingleton<SyncRootRegistry>();
        services.AddSingleton<NatsEventHandler>();
        services.AddSingleton<IFileHasher, StreamingFileHasher>();
        services.AddSingleton<ConflictDetector>();
        services.AddSingleton<IPlaceholderConverter, PlaceholderConverter>();

        // Upload pipeline (own HttpClient with a 30-minute timeout for long uploads)
        services.AddSingleton<UploadPipeline>(sp =>
        {
            // This client is created here and not through IHttpClientFactory, so it lives as long
            // as the singleton pipeline. Its 30-minute timeout overrides the 100-second HttpClient
            // default for long uploads.
            var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            // The config is read synchronously because a service factory cannot be async. The
            // factory runs once, on first resolution, so MaxConcurrentUploads is fixed for the
            // life of the process.
            var config = sp.GetRequiredService<IConfigService>().GetConfigAsync().GetAwaiter().GetResult();
            return new UploadPipeline(
                sp.GetRequiredService<IEvmetoApi>(),
                sp.GetRequiredService<IUploadQueue>(),
                sp.GetRequiredService<IFileHasher>(),
                sp.GetRequiredService<ILocalStore>(),
                sp.GetRequiredService<ConflictDetector>(),
                http,
                sp.GetRequiredService<ILogger<UploadPipeline>>(),
                placeholderConverter: sp.GetService<IPlaceholderConverter>(),
                networkMonitor: sp.GetService<INetworkMonitor>(),
                configChangeNotifier: sp.GetService<IConfigChangeNotifier>(),
                eventBus: sp.GetService<ISyncEventBus>(),
                initialMaxConcurrent: config.MaxConcurrentUploads);
        });

        // Storage options, bound from the "Storage" configuration section.
        services.AddOptions<StorageOptions>().BindConfiguration(StorageOptions.SectionName);

        // Callback dispatcher
        services.AddSingleton<CallbackDispatcher>(sp =>
        {
            var cldApi = sp.GetRequiredService<ICldApiClient>();
            var logger = sp.GetRequiredService<ILogger<CallbackDispatcher>>();
            var hasher = sp.GetRequiredService<IFileHasher>();
            var uploadQueue = sp.GetRequiredService<IUploadQueue>();
            var storageOptions = sp.GetRequiredService<IOptions<StorageOptions>>();
            return new CallbackDispatcher(cldApi, logger, hasher, uploadQueue,
                storageOptions: storageOptions);
        });

        // Delta-sync reliability layer. DeltaPollInterval is configurable via
        // "ReliableSync:DeltaPollInterval" (e.g. "00:02:00"); the default is
        // 2 minutes.
        services.AddSingleton(sp =>
        {
            // A missing or unparsable value falls back to 2 minutes. For example, "00:02:00" and
            // "junk" both give 2 minutes, while "00:05:00" gives 5.
            var configuredPollInterval = ctx.Configuration["ReliableSync:DeltaPollInterval"];
            return new ReliableSyncOptions
            {
                DeltaPollInterval = TimeSpan.TryParse(configuredPollInterval, out var interval)
                    ? interval
                    : TimeSpan.FromMinutes(2),
            };
        });
        services.AddSingleton<ReliableSyncCoordinator>();

        // Storage transfer client. The default IHttpClientFactory timeout is
        // 100 seconds, which would abort large transfers mid-stream, so this
        // named client gets a 30-minute ceiling.
        services.AddHttpClient("storage-transfer", c =>
        {
            c.Timeout = TimeSpan.FromMinutes(30);
        });

        // Sync engine
        services.AddSingleton(sp => new SyncEngine(
            sp.GetRequiredService<IEvmetoApi>(),
            sp.GetRequiredService<ILocalStore>(),
            sp.GetRequiredService<ICldApiClient>(),
            sp.GetRequiredService<CallbackDispatcher>(),
            sp.GetRequiredService<PathItemIdMapper>(),
            sp.GetRequiredService<SyncRootRegistry>(),
            sp.GetRequiredService<ILogger<SyncEngine>>(),
            sp.GetRequiredService<ReliableSyncCoordinator>(),
            sp.GetRequiredService<IHttpClientFactory>(),
            placeholderConverter: sp.GetService<IPlaceholderConverter>(),
            loggerFactory: sp.GetService<ILoggerFactory>(),
            uploadQueue: sp.GetRequiredService<IUploadQueue>()));

        // Hosted services
        services.AddHostedService<UploadPipelineHostedService>();
        // Hosted services start in registration order when the host starts, after the upload
        // pipeline.
        services.AddHostedService<NetworkMonitorHostedService>();
        services.AddHostedService<SyncEngineHostedService>();

        // Onboarding service — registered as both interface and concrete type.
        services.AddSingleton<IOnboardingService, OnboardingService>();
        // The cast resolves the same singleton as the interface. Registering the concrete type
        // separately with AddSingleton<OnboardingService> would create a second instance.
        services.AddSingleton(sp => (OnboardingService)sp.GetRequiredService<IOnboardingService>());

        // UI services
        services.AddSingleton<NavigationService>();
        // The interface is forwarded to the concrete singleton so both names share one navigation
        // state.
        services.AddSingleton<INavigationService>(sp => sp.GetRequiredService<NavigationService>());
        services.AddSingleton<TrayIconService>();
        services.AddSingleton<WindowsToastNotificationService>();
        // The interface, the concrete type and the hosted-service registration all resolve to one
        // toast instance.
        services.AddSingleton<IToastNotificationService>(sp => sp.GetRequiredService<WindowsToastNotificationService>());

        // Register the toast service as a hosted service so the host
        // calls StartAsync and its event subscription gets wired.
        services.AddHostedService(sp => sp.GetRequiredService<WindowsToastNotificationService>());

        // View models
        services.AddTransient<MainViewModel>(sp => new MainViewModel(
            sp.GetRequiredService<ISyncEventBus>(),
            sp.GetRequiredService<IUploadQueue>(),
            sp.GetRequiredService<ILocalStore>(),
            sp.GetRequiredService<INetworkMonitor>(),
            sp.GetRequiredService<IConfigService>(),
            sp.GetRequiredService<INavigationService>(),
            ct => sp.GetRequiredService<SyncEngine>().SyncNowAsync(ct),
            sp.GetRequiredService<ILogger<MainViewModel>>()));
        // View models are transient, so each window opening gets fresh state.
        services.AddTransient<LoginViewModel>();
        services.AddTransient<OnboardingViewModel>(sp => new OnboardingViewModel(
            sp.GetRequiredService<IOnboardingService>(),
            sp.GetRequiredService<ILogger<OnboardingViewModel>>(),
            sp.GetRequiredService<INestedSyncRootChecker>(),
            sp.GetService<IBrowserLauncher>()));
        services.AddTransient<SettingsViewModel>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Dispose tray icon first to prevent window leak
        try
        {
            // GetService rather than GetRequiredService, so a missing tray registration yields
            // null and is skipped instead of throwing during exit.
            var trayIcon = _host!.Services.GetService<TrayIconService>();
            trayIcon?.Dispose();
        }
        catch { /* Best effort */ }

        // Wait for IHost.StopAsync so host-managed services get their shutdown hook before the
        // process exits: WPF ends the process when OnExit returns. The wait runs the stop on a pool
        // thread, so no continuation in it needs this blocked UI thread.
        try
        {
            // The host gets at most 10 seconds to stop its hosted services, which include the
            // upload pipeline, network monitor, sync engine and toast service. After that it is
            // disposed, and any singletons it created are disposed with it (some only
            // asynchronously, hence DisposeAsync).
            var host = _host!;
            Task.Run(async () =>
            {
                await host.StopAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                await ((IAsyncDisposable)host).DisposeAsync().ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }
        catch { /* Best effort */ }

        // The single-instance guard is released only after the host has stopped, so a new copy
        // cannot start while this one is still shutting down its sync services.
        _instanceGuard?.Dispose();
        base.OnExit(e);
    }
}
