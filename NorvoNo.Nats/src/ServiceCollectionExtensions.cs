using NorvoNo.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace NorvoNo.Nats;

/// <summary>Extension methods for registering the NATS realtime subscriber with DI.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="INatsSubscriber"/> as a singleton.
    /// </summary>
    public static IServiceCollection AddEvmetoNatsSubscriber(
        this IServiceCollection services,
        Action<NatsOptions>? configure = null)
    {
        // Without a delegate the options are still registered, so IOptions<NatsOptions> resolves
        // to the property defaults.
        if (configure is not null)
            services.Configure(configure);
        else
            services.AddOptions<NatsOptions>();

        // As a singleton, one subscriber holds every team's connection for the life of the
        // container.
        services.AddSingleton<INatsSubscriber, NatsSubscriber>();
        return services;
    }
}
