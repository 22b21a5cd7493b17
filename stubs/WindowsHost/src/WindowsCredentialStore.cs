// Stands in for Windows: Credential Manager (CredRead/CredWrite/CredDelete) becomes a per-user
// file in the application-data folder, mode 600, holding each secret under its target name.
using Microsoft.Extensions.Logging;
using NorvoNo.Core.Abstractions;

namespace NorvoNo.Interop;

/// <summary>
/// Per-user secret store with the behaviour of the Credential Manager backend: one entry per key
/// id under the target "NorvoNo:{keyId}", an empty or missing entry reads as null, and deleting a
/// missing entry succeeds.
/// </summary>
public sealed class WindowsCredentialStore : ICredentialStore
{
    private const string TargetPrefix = "NorvoNo:";
    private const string FileName = "credentials.json";
    private readonly ILogger<WindowsCredentialStore> _logger;

    /// <param name="logger">Logger for the credential store.</param>
    /// <param name="onLocalMachineFallback">
    /// Kept for the same constructor as on Windows; the per-user file has no machine-wide fallback,
    /// so it is never called.
    /// </param>
    public WindowsCredentialStore(ILogger<WindowsCredentialStore> logger, Func<Task>? onLocalMachineFallback = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    private static string GetTarget(string keyId) => TargetPrefix + keyId;

    public Task<string?> GetApiKeyAsync(string keyId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        var entries = UserFiles.Read<string>(FileName);
        return Task.FromResult(
            entries.TryGetValue(GetTarget(keyId), out var value) && !string.IsNullOrEmpty(value) ? value : null);
    }

    public Task SetApiKeyAsync(string keyId, string apiKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        using (UserFiles.Lock(FileName))
        {
            var entries = UserFiles.Read<string>(FileName);
            entries[GetTarget(keyId)] = apiKey;
            UserFiles.Write(FileName, entries);
        }
        _logger.LogDebug("Credential {Target} written", GetTarget(keyId));
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string keyId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        using (UserFiles.Lock(FileName))
        {
            var entries = UserFiles.Read<string>(FileName);
            if (entries.Remove(GetTarget(keyId)))
                UserFiles.Write(FileName, entries);
        }
        return Task.CompletedTask;
    }
}
