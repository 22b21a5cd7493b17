/*
 * Callback kinds for data fetch, validation, placeholder listing, and open, close, dehydrate,
 * delete and rename notifications, plus None.
 */
namespace NorvoNo.Core.Sync;

public enum CfCallbackType
{
    FetchData,
    ValidateData,
    CancelFetchData,
    FetchPlaceholders,
    CancelFetchPlaceholders,
    NotifyFileOpenCompletion,
    NotifyFileCloseCompletion,
    NotifyDehydrate,
    NotifyDehydrateCompletion,
    NotifyDelete,
    NotifyDeleteCompletion,
    NotifyRename,
    NotifyRenameCompletion,
    None
}
