using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;
using NorvoNo.Core.Telemetry;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Comparison that decides how one queued upload job should be handled:
/// <list type="bullet">
/// <item>Brand-new or untracked item → <see cref="NewFile"/>. Caller issues a create.</item>
/// <item>Existing file without a baseline, without a local hash, or whose local bytes match the last known server version → <see cref="SafeUpdate"/>.</item>
/// <item>Existing file where the last known server version and the recorded local content diverge → <see cref="KeepBoth"/>. The local copy is created under a conflict name.</item>
/// </list>
/// </summary>
public sealed class ConflictDetector
{
    /// <summary>
    /// Fixed suffix length: " (conflict " is 11 characters, the 18-character stamp, then ")", which
    /// makes 30.
    /// </summary>
    private const int MaxConflictSuffixLength = 30;  // length of " (conflict yyyyMMddTHHmmssfff)"

    /// <summary>
    /// Checks run in order and the first match wins. KeepBoth is returned only when the job's hash,
    /// the last known server hash and the recorded local hash all exist, and the job's hash differs
    /// from the server hash while the server hash differs from the recorded local hash.
    /// </summary>
    public async Task<UploadDecision> DecideAsync(UploadJob job, ILocalStore store, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(store);

        if (job.ItemId is null)
        {
            return new NewFile(job.ParentItemId);
        }

        var state = await store.GetFileStateAsync(job.ItemId, ct).ConfigureAwait(false);
        if (state is null)
        {
            // No stored state for this item; treat it as a new item.
            return new NewFile(job.ParentItemId);
        }

        if (state.LastKnownServerSha256 is null)
        {
            // No baseline recorded; without one there's nothing to diverge from, so the local copy wins.
            return new SafeUpdate(job.ItemId);
        }

        var localHash = job.ComputedSha256;
        if (localHash is null)
        {
            // No local hash available; treat the job as a safe update.
            return new SafeUpdate(job.ItemId);
        }

        // Ordinal string equality, so the two hashes must be in the same text form for a match to
        // count.
        if (state.LastKnownServerSha256 == localHash)
        {
            // Local bytes match the last known server version.
            return new SafeUpdate(job.ItemId);
        }

        if (state.LocalContentSha256 is null)
        {
            // No recorded local content; nothing to diverge from.
            return new SafeUpdate(job.ItemId);
        }

        // Reached only when all three hashes are present and the job's hash differs from the
        // server baseline.
        if (state.LastKnownServerSha256 != state.LocalContentSha256)
        {
            // Both sides moved on from the last sync. Create a safe conflict copy of the local bytes.
            var conflictName = BuildConflictName(state.ServerName);
            EvmetoMetrics.ConflictsDetected.Add(1, new KeyValuePair<string, object?>("team.id", job.TeamId));
            // The job's own parent takes precedence. The stored parent is used only when the job
            // has none.
            return new KeepBoth(conflictName, job.ParentItemId ?? state.ParentId);
        }

        return new SafeUpdate(job.ItemId);
    }

    /// <summary>
    /// Composes the sibling name for a KeepBoth conflict: the original base name, a " (conflict yyyyMMddTHHmmssfff)"
    /// marker, then the original extension — the base name is truncated so the result stays within 255 characters.
    /// A fresh timestamp is used per call so repeated conflicts on the same file get distinct names.
    /// </summary>
    public static string BuildConflictName(string originalName, DateTimeOffset? at = null)
    {
        // The stamp is always 18 characters and sorts by time. With the default clock, two calls
        // within the same millisecond give the same name.
        var stamp = (at ?? DateTimeOffset.UtcNow).ToString("yyyyMMddTHHmmssfff");
        var tag = $" (conflict {stamp})";
        var ext = Path.GetExtension(originalName);
        var baseName = Path.GetFileNameWithoutExtension(originalName);
        // Example: for ".txt", 255 - 4 - 30 leaves 221 characters for the base name.
        var maxBase = 255 - ext.Length - tag.Length;  // 255 = name-length ceiling
        if (maxBase <= 0)
        {
            // Reached only when the extension is 225 characters or longer. The name then becomes
            // "conflict-" plus the stamp plus the extension, cut to 255 characters, which may cut
            // into the extension.
            return ($"conflict-{stamp}" + ext)[..Math.Min(255, $"conflict-{stamp}{ext}".Length)];
        }
        if (baseName.Length > maxBase)
        {
            baseName = baseName[..maxBase];
        }
        return baseName + tag + ext;
    }
}
