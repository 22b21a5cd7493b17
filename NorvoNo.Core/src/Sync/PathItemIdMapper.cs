using System.Text;
using System.Text.Json;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Maps between item IDs and Windows CFAPI FileIdentity bytes.
/// Item IDs are UUIDs that can't fit in a u32, so we store them as JSON bytes.
/// </summary>
public sealed class PathItemIdMapper
{
    private const int SchemaVersion = 1;
    private const string IdKey = "id";
    private const string VersionKey = "v";

    /// <summary>
    /// Encode an item ID as FileIdentity bytes for CFAPI placeholder creation.
    /// Format: {"id":"&lt;uuid&gt;","v":1}
    /// </summary>
    public byte[] BuildFileIdentity(string itemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);

        var json = JsonSerializer.Serialize(new { id = itemId, v = SchemaVersion });
        var bytes = Encoding.UTF8.GetBytes(json);

        // 4096 is the size limit enforced here on the identity bytes; longer ids throw instead of
        // being cut short.
        if (bytes.Length > 4096)
            throw new ArgumentException($"Item ID too long: FileIdentity would be {bytes.Length} bytes, max 4096");

        return bytes;
    }

    /// <summary>
    /// Decode FileIdentity bytes back to an item ID.
    /// Returns null if the data is missing or corrupt.
    /// </summary>
    public string? ParseItemId(byte[]? fileIdentity)
    {
        if (fileIdentity == null || fileIdentity.Length == 0)
            return null;

        try
        {
            var json = Encoding.UTF8.GetString(fileIdentity);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Data missing "v" is still accepted, while a different version returns null; a
            // non-number "v" makes GetInt32 throw InvalidOperationException, caught below.
            if (root.TryGetProperty(VersionKey, out var v) && v.GetInt32() != SchemaVersion)
                return null;

            // A missing or non-string "id" gives null rather than an exception.
            if (root.TryGetProperty(IdKey, out var idEl) && idEl.ValueKind == JsonValueKind.String)
                return idEl.GetString();

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Walk a backslash-separated relative path and return the leaf item ID.
    /// Returns null if any segment can't be resolved.
    /// </summary>
    public async Task<string?> GetItemIdFromPathAsync(string teamId, string relativePath, ILocalStore store, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        ArgumentNullException.ThrowIfNull(store);

        // Split on backslash (the CFAPI path separator)
        var segments = relativePath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return null;

        // Walk the tree: start at root (parentId = null), look for each segment
        string? currentParentId = null;
        string? lastItemId = null;

        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            var children = await store.ListChildrenAsync(teamId, currentParentId, ct).ConfigureAwait(false);
            var match = children.FirstOrDefault(c => string.Equals(c.WindowsName, segment, StringComparison.OrdinalIgnoreCase));

            if (match is null)
                return null; // Path not found in local state

            lastItemId = match.ItemId;
            currentParentId = match.ItemId;
        }

        return lastItemId;
    }

    /// <summary>
    /// Given an item ID, walk up the parent chain until root and join Windows names with backslash.
    /// </summary>
    public async Task<string?> BuildRelativePathAsync(string itemId, string teamId, ILocalStore store, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);
        ArgumentNullException.ThrowIfNull(store);

        var segments = new Stack<string>();
        var currentId = itemId;
        // Caps the walk at 64 levels so a cycle in the parent links cannot loop forever; deeper
        // chains are cut short.
        const int maxDepth = 64; // Safety limit on parent chain depth

        for (var depth = 0; currentId != null && depth < maxDepth; depth++)
        {
            var file = await store.GetFileStateAsync(currentId, ct).ConfigureAwait(false);
            if (file == null)
                break;

            segments.Push(file.WindowsName);
            currentId = file.ParentId;
        }

        return string.Join('\\', segments);
    }
}
