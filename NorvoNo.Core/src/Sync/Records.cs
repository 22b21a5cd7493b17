namespace NorvoNo.Core.Sync;

/// <summary>Parameters for acknowledging a dehydrate request. <see cref="Sync.DehydrationReason"/> Reason: why the dehydrate was requested. WasHydrated: true if the file content was already on disk. IsBackground: true during startup reconciliation sweep.</summary>
public sealed record NotifyDehydrateCompletionParameters(string RelativePath, DehydrationReason Reason, bool WasHydrated, bool IsBackground);

/// <summary>Parameters for creating a cfapi placeholder from a FileSystemEntryModel.</summary>
public sealed record PlaceholderCreateInfo(string ItemId, string WindowsName, long Size,
	bool IsDirectory, DateTimeOffset ServerCreated, DateTimeOffset ServerUpdated);

/// <summary>A row in uploads.db describing one file upload attempt.</summary>
public sealed record UploadJob(
	long Id,
	string? ItemId,
	string TeamId,
	string? ParentItemId,
	string LocalPath,
	string OriginalName,
	string ContentType,
	string? ComputedSha256,
	long FileSize,
	UploadJobState State,
	int Attempts,
	string? LastError,
	DateTimeOffset CreatedAt,
	DateTimeOffset UpdatedAt,
	// Absolute root of the cfapi sync folder the file was dehydrated from. Lets the
	// uploads DocumentsProvider expose pending (not-yet-uploaded) files by resolving
	// a fresh relative path against the root at read time instead of archiving a
	// snapshot of the staged copy. Nullable: rows written before this column was
	// added carry NULL and fall back to the archived-copy behaviour.
	string? SyncRootPath = null);
