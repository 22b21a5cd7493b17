using NorvoNo.Core.Models;

namespace NorvoNo.Core.Abstractions;

/// <summary>
/// Disposal is asynchronous because open subscriptions must be drained first.
/// </summary>
public interface INatsSubscriber : IAsyncDisposable
{
    /// <summary>Opens one subscription, scoped to <paramref name="teamId"/> and shared-queue-group <c>sync-{teamId}</c>.</summary>
    Task StartAsync(string teamId, Func<NatsItemEvent, CancellationToken, Task> handler, CancellationToken ct = default);

    /// <summary>Drains all <see cref="StartAsync"/>-owned subscriptions and stops accepting new work.</summary>
    Task StopAsync(CancellationToken ct = default);
}
