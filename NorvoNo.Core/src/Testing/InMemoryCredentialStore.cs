using NorvoNo.Core.Abstractions;

namespace NorvoNo.Core.Testing;

/// <summary>
/// In-memory implementation of <see cref="ICredentialStore"/> for unit tests.
/// Stores API keys in a Dictionary without touching Windows Credential Manager.
/// </summary>
public sealed class InMemoryCredentialStore : ICredentialStore
{
    /// <summary>
    /// Key ids are case-sensitive, unlike the path-keyed fakes.
    /// </summary>
    private readonly Dictionary<string, string> _store = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    /// <inheritdoc />
    public Task<string?> GetApiKeyAsync(string keyId, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // A missing key yields null rather than an exception.
            _store.TryGetValue(keyId, out var value);
            return Task.FromResult(value);
        }
    }

    /// <inheritdoc />
    public Task SetApiKeyAsync(string keyId, string apiKey, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Setting an existing key replaces its value.
            _store[keyId] = apiKey;
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeleteAsync(string keyId, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Deleting a missing key does nothing.
            _store.Remove(keyId);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Verifies if the keyId exists (convenience for tests).
    /// </summary>
    public bool Contains(string keyId)
    {
        lock (_lock)
        {
            return _store.ContainsKey(keyId);
        }
    }
}
