using Microsoft.Extensions.Logging;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Implements <see cref="IHydrationService"/> using the Cloud Files APIs.
///
/// <para>
/// <b>Dehydrate path</b> — calls <see cref="ICldApiClient.DehydratePlaceholderAsync"/>.
/// </para>
///
/// <para>
/// <b>Hydrate path</b> — two cases:
/// <list type="bullet">
///   <item>
///     <description>
///       <i>In-process</i> (a callback context is registered with the <see cref="CallbackDispatcher"/>):
///       calls <see cref="ICldApiClient.HydratePlaceholderAsync"/> directly.
///     </description>
///   </item>
///   <item>
///     <description>
///       <i>Fallback</i>: opens a <see cref="FileStream"/> and reads the whole file through it so the OS
///       fetches the content. Afterwards the file's attributes are checked; hydration counts as complete
///       only when the file is no longer offline.
///     </description>
///   </item>
/// </list>
/// </para>
///
/// <para>
/// This layer validates preconditions and drives the chosen path.
/// </para>
/// </summary>
public sealed class HydrationService : IHydrationService
{
    // -----------------------------------------------------------------------
    // Constants
    // -----------------------------------------------------------------------

    /// <summary>
    /// Buffer size for the fallback hydration FileStream read loop.
    /// </summary>
    private const int FileStreamChunkSize = 65536;  // 64 KiB

    private readonly ILocalStore _localStore;
    private readonly ICldApiClient _cldApi;
    private readonly CallbackDispatcher _dispatcher;
    private readonly ILogger<HydrationService> _logger;

    public HydrationService(
        ILocalStore localStore,
        ICldApiClient cldApi,
        CallbackDispatcher dispatcher,
        ILogger<HydrationService> logger)
    {
        _localStore = localStore  ?? throw new ArgumentNullException(nameof(localStore));
        _cldApi     = cldApi      ?? throw new ArgumentNullException(nameof(cldApi));
        _dispatcher = dispatcher  ?? throw new ArgumentNullException(nameof(dispatcher));
        _logger     = logger      ?? throw new ArgumentNullException(nameof(logger));
    }

    // -----------------------------------------------------------------------
    // IHydrationService
    // -----------------------------------------------------------------------

    /// <inheritdoc/>
    public async Task<string?> DehydrateAsync(string filePath, CancellationToken ct = default)
    {
        var error = await ValidatePathAsync(filePath, ct).ConfigureAwait(false);
        if (error is not null) return error;

        _logger.LogInformation("Dehydrating {FilePath}", filePath);

        // Failures and cancellation from the client propagate as exceptions instead of an error
        // string, so the completion log runs only on success.
        await _cldApi.DehydratePlaceholderAsync(filePath, ct).ConfigureAwait(false);

        _logger.LogInformation("Dehydration complete for {FilePath}", filePath);
        return null;
    }

    /// <inheritdoc/>
    public async Task<string?> HydrateAsync(string filePath, CancellationToken ct = default)
    {
        var error = await ValidatePathAsync(filePath, ct).ConfigureAwait(false);
        if (error is not null) return error;

        // Any registered context selects the direct call, whichever root the file belongs to.
        if (_dispatcher.HasAnyContext)
        {
            // In-process path: call CfHydratePlaceholder directly.
            _logger.LogInformation("Hydrating {FilePath} (in-process, CfHydratePlaceholder)", filePath);
            // Success is assumed once the call returns, and the file's attributes are not checked
            // on this path.
            await _cldApi.HydratePlaceholderAsync(filePath, ct).ConfigureAwait(false);
            return null;
        }

        // Fallback: open a FileStream and drain it so the OS fetches the content.
        _logger.LogInformation(
            "Hydrating {FilePath} (out-of-process, FileStream fallback)", filePath);

        return await HydrateViaFileStreamAsync(filePath, ct).ConfigureAwait(false);
    }

    // -----------------------------------------------------------------------
    // Private helpers
    // -----------------------------------------------------------------------

    /// <summary>
    /// FileStream-based hydration fallback.
    ///
    /// The file is opened once and read to the end while the handle stays open. If the file is still
    /// offline after the read, an error is returned rather than pretending the local copy is valid.
    /// </summary>
    private async Task<string?> HydrateViaFileStreamAsync(string filePath, CancellationToken ct)
    {
        // Counted only for the completion log. The byte total does not affect the result.
        long totalRead = 0;

        // Hold the handle open across the whole read.
        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileStreamChunkSize, FileOptions.SequentialScan))
        {
            // Same size as the stream's internal buffer, so each read maps to one buffered chunk.
            var buf = new byte[FileStreamChunkSize];
            int read;
            // Reading to the end is what makes the OS fetch the content. Cancellation throws from
            // here and leaves the file partly fetched.
            while ((read = await stream.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                totalRead += read;
            }
        }

        // Only a non-offline end state counts as hydrated.
        if (IsAlreadyHydrated(filePath))
        {
            // Reached only when the Offline attribute is clear after the handle has been closed.
            _logger.LogInformation(
                "Hydration complete for {FilePath} ({Bytes} bytes)", filePath, totalRead);
            return null;
        }

        // Returned as an error string, not thrown, so callers can show it the same way as
        // validation errors.
        return "File still offline after read. Is the Evmeto sync app running?";
    }

    private static bool IsAlreadyHydrated(string filePath)
    {
        // Throws if the file disappears between the read and this check.
        return !File.GetAttributes(filePath).HasFlag(FileAttributes.Offline);
    }

    /// <summary>
    /// Validates that <paramref name="filePath"/> exists and falls under a registered sync root.
    /// Returns a human-readable error string on failure, or <c>null</c> when the path is valid.
    /// </summary>
    private async Task<string?> ValidatePathAsync(string filePath, CancellationToken ct)
    {
        // Checked before File.Exists because a directory path would otherwise be reported as "not
        // found".
        if (Directory.Exists(filePath))
            return $"Path is a directory. Only files can be dehydrated or hydrated: {filePath}";

        if (!File.Exists(filePath))
            return $"File not found: {filePath}";

        // Check the path is under a registered sync root
        var roots = await _localStore.GetSyncRootsAsync(ct).ConfigureAwait(false);
        // Several roots may be registered, and one match is enough.
        var underRoot = roots.Any(r => SyncPathHelper.IsAbsolutePathUnderRoot(filePath, r.LocalPath));

        if (!underRoot)
        {
            var knownRoots = string.Join(", ", roots.Select(r => r.LocalPath));
            // With no roots registered, the message shows "(none)" instead of an empty list.
            return $"Path is not under a Evmeto sync root. Registered roots: {(knownRoots.Length > 0 ? knownRoots : "(none)")}";
        }

        return null;
    }
}
