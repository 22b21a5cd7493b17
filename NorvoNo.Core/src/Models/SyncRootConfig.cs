namespace NorvoNo.Core.Models;

/// <summary>
/// Configuration for one CFAPI sync root (maps 1:1 to a team).
/// Persisted to <c>%APPDATA%\NorvoNo\sync_roots.json</c>.
/// </summary>
public sealed record SyncRootConfig(
    string          TeamId,
    string          TeamName,
    /// <summary>Absolute path, e.g. <c>%USERPROFILE%\Evmeto\AcmeCorp\</c>.</summary>
    string          LocalPath,
    /// <summary>Windows sync root identifier (from CFAPI registration), used for deregistration.</summary>
    string          SyncRootId,
    DateTimeOffset? LastSyncCursor      = null,
    bool            Enabled             = true,
    string?         NamespaceClsid      = null);
