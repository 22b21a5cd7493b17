namespace NorvoNo.Core.Sync;

/// <summary>
/// Maps Windows sync root registration HRESULT error codes to user-friendly messages.
/// </summary>
public static class SyncRootErrorMapper
{
    /// <summary>
    /// Returns a user-friendly error message for an exception raised during sync root operations.
    /// Checks the exception message first, then falls back to HRESULT code mapping.
    /// </summary>
    public static string GetUserMessage(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        var message = ex.Message;
        // A readable exception message is preferred; messages that only restate an HRESULT fall
        // through to the code table.
        if (!string.IsNullOrWhiteSpace(message) &&
            !message.StartsWith("Exception from HRESULT:", StringComparison.OrdinalIgnoreCase) &&
            !message.StartsWith("Error HRESULT", StringComparison.OrdinalIgnoreCase))
        {
            return message;
        }

        // The cast reinterprets the negative int HResult as its unsigned bit pattern so it matches
        // the hex cases below.
        return MapHResult((uint)ex.HResult);
    }

    /// <summary>
    /// Maps a Windows HRESULT value to a user-friendly error message.
    /// </summary>
    public static string MapHResult(uint hresult) => hresult switch
    {
        0x8007018B => "The folder is inside another cloud sync root (e.g. OneDrive, Dropbox). Please choose a folder outside any cloud-synced folders.",
        0x80070005 => "Access denied. Try choosing a folder inside your user profile, or run as administrator.",
        0x80070522 => "Permission denied. Choose a folder in your user profile.",
        0x8007000E => "Out of memory. Please close other applications and try again.",
        0x80070057 => "Invalid parameter. The folder path may contain unsupported characters.",
        0x80070003 => "The specified path was not found. The folder may have been deleted.",
        0x80070050 => "The sync root is already registered for this folder.",
        _          => $"Windows error 0x{hresult:X8}. Check the application log for details."
    };
}
