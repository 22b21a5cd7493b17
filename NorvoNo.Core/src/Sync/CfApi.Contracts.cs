/*
 * Defines immutable argument records for the sync callbacks: a data fetch over file ranges, a
 * placeholder listing by pattern, and close, delete, rename and dehydrate notifications.
 */
using Microsoft.Win32.SafeHandles;

namespace NorvoNo.Core.Sync
{
    /// <summary>
    /// All fields are long, so offsets and lengths past 2 GB fit.
    /// </summary>
    public sealed record FetchDataParameters(
        long RequiredFileOffset,
        long RequiredLength,
        long OptionalFileOffset,
        long OptionalLength,
        long LastDehydrationTime);

    public sealed record FetchPlaceholdersParameters(string Pattern);

    public sealed record NotifyFileCloseParameters(string RelativePath, bool IsDeleted);

    public sealed record NotifyDeleteParameters(bool IsDirectory, bool IsUndelete, string RelativePath);

    public sealed record NotifyRenameParameters(string SourcePath, string TargetPath, bool IsDirectory);

    public sealed record NotifyDehydrateParameters(string RelativePath, DehydrationReason Reason, bool IsBackground);
}
