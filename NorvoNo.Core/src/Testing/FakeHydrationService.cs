using NorvoNo.Core.Abstractions;

namespace NorvoNo.Core.Testing;

/// <summary>
/// Test double for <see cref="IHydrationService"/>.
/// Records calls and allows simulating validation failures and exceptions.
/// </summary>
public sealed class FakeHydrationService : IHydrationService
{
    /// <summary>Files passed to DehydrateAsync.</summary>
    public List<string> DehydrateCalls { get; } = [];
    /// <summary>Files passed to HydrateAsync.</summary>
    public List<string> HydrateCalls { get; } = [];

    /// <summary>When set, DehydrateAsync returns this error (validation failure).</summary>
    public string? SimulateValidationError { get; set; }
    /// <summary>When true, DehydrateAsync throws an exception (simulates CldApi error via Core wrapper).</summary>
    public bool SimulateException { get; set; }

    /// <inheritdoc />
    public Task<string?> DehydrateAsync(string filePath, CancellationToken ct = default)
    {
        // Each call is recorded before any simulated outcome, so failing calls still show up in
        // DehydrateCalls.
        lock (DehydrateCalls) DehydrateCalls.Add(filePath);

        // A validation error takes precedence over SimulateException; with both set, the error
        // string comes back and nothing throws.
        if (SimulateValidationError is not null)
            return Task.FromResult<string?>(SimulateValidationError);

        if (SimulateException)
            throw new InvalidOperationException("Simulated CldAPI exception");

        // A null result means success.
        return Task.FromResult<string?>(null);
    }

    /// <inheritdoc />
    public Task<string?> HydrateAsync(string filePath, CancellationToken ct = default)
    {
        // The call is recorded first, as in DehydrateAsync, so HydrateCalls includes failed
        // attempts.
        lock (HydrateCalls) HydrateCalls.Add(filePath);

        // The same precedence holds here: a validation error wins over the exception flag.
        if (SimulateValidationError is not null)
            return Task.FromResult<string?>(SimulateValidationError);

        if (SimulateException)
            throw new InvalidOperationException("Simulated CldAPI exception");

        return Task.FromResult<string?>(null);
    }
}
