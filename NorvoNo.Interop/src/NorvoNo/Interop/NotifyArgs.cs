/*
 * Immutable record payloads describing delete and rename notifications for files or directories.
 */
namespace NorvoNo.Interop;

public sealed record NotifyDeleteArgs(string Path, bool IsDirectory);

public sealed record NotifyRenameArgs(string SourcePath, string TargetPath, bool IsDirectory);
