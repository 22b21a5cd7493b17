using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;

namespace NorvoNo.Interop;

/// <summary>
/// Delegates that handle Cloud Files API events (dehydration, hydration, etc.)
/// </summary>
public sealed class SyncProviderCallbacks
{
    /// <summary>
    /// Called when the OS requests placeholder file listings for a directory.
    /// </summary>
    public Action<FetchPlaceholdersArgs>? OnFetchPlaceholders { get; init; }

    /// <summary>
    /// Called when the OS requests actual file content (hydration).
    /// </summary>
    public Action<FetchDataArgs>? OnFetchData { get; init; }

    /// <summary>
    /// Called when a placeholder file is closed, indicating potential modification.
    /// </summary>
    public Action<NotifyFileCloseArgs>? OnNotifyFileClose { get; init; }

    /// <summary>
    /// Called when a placeholder file is deleted.
    /// </summary>
    public Action<NotifyDeleteArgs>? OnNotifyDelete { get; init; }

    /// <summary>
    /// Called when a placeholder file is renamed.
    /// </summary>
    public Action<NotifyRenameArgs>? OnNotifyRename { get; init; }
}

/// <summary>
/// Arguments for CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS.
/// </summary>
/// <param name="DirectoryPath">Directory for which placeholder listings were requested.</param>
/// <param name="Pattern">Search pattern for the placeholder listings.</param>
public sealed record FetchPlaceholdersArgs(
    string DirectoryPath,
    string Pattern);

/// <summary>
/// Arguments for CF_CALLBACK_TYPE_FETCH_DATA.
/// </summary>
/// <param name="FilePath">Path to the file being hydrated.</param>
/// <param name="RequiredOffset">Minimum byte offset required by the Cloud Files API request.</param>
/// <param name="RequiredLength">Minimum byte count required by the request.</param>
/// <param name="OptionalOffset">Preferred byte offset for the request.</param>
/// <param name="OptionalLength">Preferred byte count for the request.</param>
public sealed record FetchDataArgs(
    string FilePath,
    long RequiredOffset,
    long RequiredLength,
    long OptionalOffset,
    long OptionalLength);

/// <summary>
/// Arguments for CF_CALLBACK_TYPE_NOTIFY_FILE_CLOSE_COMPLETION.
/// </summary>
/// <param name="FilePath">File path whose close notification was received.</param>
/// <param name="IsDeleted">True if the file was deleted before the close callback.</param>
public sealed record NotifyFileCloseArgs(
    string FilePath,
    bool IsDeleted);
