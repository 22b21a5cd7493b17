namespace NorvoNo.Core.Models;

/// <summary>
/// Snapshot of a file or folder in the local SQLite cache.
/// Written by <c>ILocalStore</c>.
/// </summary>
public sealed record LocalFileState(
    string        ItemId,
    string        TeamId,
    string?       ParentId,
    /// <summary>Name as the server reports it — may contain illegal Windows chars.</summary>
    string        ServerName,
    /// <summary>Name after <c>WindowsNameSanitizer</c> has applied sanitisation.</summary>
    string        WindowsName,
    string        RelativePath,
    bool          IsDirectory,
    long          Size,
    string?       LastKnownServerSha256,
    string?       LocalContentSha256,
    HydrationState LocalHydrationState,
    DateTimeOffset ServerCreated,
    DateTimeOffset ServerUpdated,
    DateTimeOffset LastSeen);
