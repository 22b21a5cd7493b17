using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Windows.Storage.Provider;
using NorvoNo.Core.Onboarding;

namespace NorvoNo.Interop;

/// <summary>
/// Windows implementation of <see cref="INestedSyncRootChecker"/> using
/// <see cref="StorageProviderSyncRootManager.GetCurrentSyncRoots"/>.
/// </summary>
/// <remarks>
/// Each registered sync root is compared by its <c>Path</c> and reported by its
/// <c>DisplayNameResource</c>.
/// </remarks>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class WindowsNestedSyncRootChecker : INestedSyncRootChecker
{
    private readonly ILogger<WindowsNestedSyncRootChecker> _logger;

    /// <summary>
    /// Initialises a new <see cref="WindowsNestedSyncRootChecker"/>.
    /// </summary>
    public WindowsNestedSyncRootChecker(ILogger<WindowsNestedSyncRootChecker> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task<string?> CheckAsync(string candidatePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(candidatePath);

        try
        {
            // Both paths are made absolute and stripped of trailing separators so "C:\A\" and
            // "C:\A" compare equal.
            var normalisedCandidate = Path.GetFullPath(candidatePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            var roots = StorageProviderSyncRootManager.GetCurrentSyncRoots();

            foreach (var root in roots)
            {
                // Roots without a resolvable folder path are skipped rather than failing the whole
                // check.
                var rootPath = root.Path?.Path;
                if (string.IsNullOrEmpty(rootPath))
                {
                    continue;
                }

                var normalisedRoot = Path.GetFullPath(rootPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // Check if candidate is inside this root (child) or is the root itself (exact match).
                if (normalisedCandidate.StartsWith(
                        normalisedRoot + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalisedCandidate, normalisedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    // An unnamed provider still gets a readable generic name in the message.
                    var providerName = string.IsNullOrEmpty(root.DisplayNameResource)
                        ? "another cloud sync folder"
                        : root.DisplayNameResource;

                    _logger.LogDebug(
                        "Nested sync root detected: candidate {CandidatePath} is inside {RootPath} ({Provider})",
                        candidatePath, rootPath, providerName);

                    // A non-null result is the user-facing refusal message; null means the
                    // candidate is allowed.
                    return Task.FromResult<string?>(
                        $"Cannot sync inside {providerName} ({normalisedRoot}). Choose a folder outside it.");
                }
            }

            return Task.FromResult<string?>(null);
        }
        catch (Exception ex)
        {
            // Fail-open: if we cannot enumerate sync roots, do not block the operation.
            _logger.LogWarning(ex, "Could not enumerate sync roots for nested path check; skipping");
            return Task.FromResult<string?>(null);
        }
    }
}
