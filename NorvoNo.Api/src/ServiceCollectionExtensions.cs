using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Auth;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NorvoNo.Api;

/// <summary>
/// Registreringsmetoder for EvmetoApi-klienten.
///
/// Bruk:
/// <code>
/// services.AddEvmetoApiClient(opts => Configuration.Bind("Evmeto", opts));
///
/// // Eller med configuration direkte:
/// services.AddEvmetoApiClient(); // leser IConfiguration["Evmeto"]
/// </code>
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registrer <see cref="IEvmetoApi"/> med typed HttpClient via
    /// <see cref="EvmetoApiOptions"/>.
    /// </summary>
    public static IServiceCollection AddEvmetoApiClient(
        this IServiceCollection services,
        Action<EvmetoApiOptions>? configure = null)
    {
        // A caller-supplied delegate replaces configuration binding entirely; the "Evmeto"
        // section is only read when no delegate is given.
        if (configure is not null)
            services.Configure(configure);
        else
            services.AddOptions<EvmetoApiOptions>()
                .BindConfiguration("Evmeto");

        // The handler must be registered in the container because AddHttpMessageHandler resolves
        // it from there; transient gives each client pipeline its own instance.
        services.AddTransient<AuthHeaderHandler>();

        services.AddHttpClient<IEvmetoApi, EvmetoApiClient>((sp, client) =>
            {
                // Options are read when each client is created, so BaseUrl must be a valid
                // absolute URI or the Uri constructor throws at that point, not at registration.
                var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<EvmetoApiOptions>>().Value;
                client.BaseAddress = new Uri(options.BaseUrl);
                client.Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);
                client.DefaultRequestHeaders.Add("User-Agent", "NorvoNo/0.1 (Windows)");
            })
            .AddHttpMessageHandler<AuthHeaderHandler>();

        return services;
    }

    /// <summary>
    /// Registrer interaktiv browser-login med loopback-callback-server.
    /// Registrerer en <see cref="IAccessTokenProvider"/> for dette flowet.
    /// </summary>
    public static IServiceCollection AddEvmetoBrowserLogin(
        this IServiceCollection services,
        Action<BrowserLoginOptions> configure)
    {
        // Unlike the API client, browser login has no configuration fallback, so a delegate is
        // required.
        ArgumentNullException.ThrowIfNull(configure);

        services.Configure(configure);

        // Typed HttpClient for token-endepunktet.
        services.AddHttpClient<IOAuth2TokenClient, OAuth2TokenClient>((sp, client) =>
        {
            var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<BrowserLoginOptions>>().Value;
            // The HttpClient timeout is kept 5 seconds above the token request timeout, so that
            // limit normally fires first; for example 30 seconds gives a 35-second client timeout.
            client.Timeout = opts.TokenRequestTimeout + TimeSpan.FromSeconds(5);
            client.DefaultRequestHeaders.Add("User-Agent", "NorvoNo/0.1 (Windows)");
        });

        // Prosess-koordinering via Local-mutex.
        services.AddSingleton<IInterProcessLock>(sp => new NamedMutexInterProcessLock(
            "Local\\NorvoNo.Auth",
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<NamedMutexInterProcessLock>>()));

        // Token-provider for browser-login-flow.
        services.AddSingleton<IAccessTokenProvider>(sp => new AccessTokenProvider(
            sp.GetRequiredService<ICredentialStore>(),
            () => sp.GetRequiredService<IOAuth2TokenClient>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AccessTokenProvider>>(),
            interProcessLock: sp.GetRequiredService<IInterProcessLock>()));

        // These services are singletons; they must not depend on scoped services.
        services.AddSingleton<ILoopbackCallbackServerFactory, LoopbackCallbackServerFactory>();
        services.AddSingleton<IBrowserLauncher, ShellBrowserLauncher>();
        services.AddSingleton<IBrowserLoginService, BrowserLoginService>();

        return services;
    }
}
