namespace NorvoNo.Core.Models;

/// <summary>
/// Represents a file or directory in a team's drive.
/// </summary>
/// <param name="Id">The unique identifier of this item.</param>
/// <param name="TeamId">The team this item belongs to.</param>
/// <param name="ParentId">The parent directory ID, or null for root items.</param>
/// <param name="Name">The file or directory name.</param>
/// <param name="IsDirectory">True if this is a directory, false if a file.</param>
/// <param name="Size">The file size in bytes (0 for directories).</param>
/// <param name="Sha256">The SHA-256 hash of the file content, if available.</param>
/// <param name="ContentType">The MIME type of the file, or null for directories.</param>
/// <param name="Created">The creation timestamp.</param>
/// <param name="Updated">The last modification timestamp.</param>
/// <param name="Deleted">The deletion timestamp, or null if not deleted.</param>
public sealed record Item(
    string Id,
    string TeamId,
    string? ParentId,
    string Name,
    bool IsDirectory,
    long Size,
    string? Sha256,
    string? ContentType,
    DateTimeOffset Created,
    DateTimeOffset Updated,
    DateTimeOffset? Deleted = null)
{
    /// <summary>
    /// Gets whether this item has been deleted.
    /// </summary>
    public bool IsDeleted => Deleted.HasValue;
}
