/*
 * Groups one argument record per callback kind into a single immutable value.
 */
namespace NorvoNo.Core.Sync
{
    /// <summary>
    /// Dehydration slots are optional and default to null.
    /// </summary>
    public sealed record CfCallbackParameters(
        FetchDataParameters FetchData,
        FetchPlaceholdersParameters FetchPlaceholders,
        NotifyFileCloseParameters NotifyFileClose,
        NotifyDeleteParameters NotifyDelete,
        NotifyRenameParameters NotifyRename,
        NotifyDehydrateParameters? NotifyDehydrate = null,
        NotifyDehydrateCompletionParameters? NotifyDehydrateCompletion = null);
}
