namespace NorvoNo.Core.Sync;

/// <summary>
/// Shared validation logic for sync root folder selection.
/// Prevents users from accidentally selecting system folders, network paths
/// or drive roots as sync targets.
/// </summary>
public static class FolderPathValidator
{
    /// <summary>
    /// Validates a proposed sync root folder path.
    /// Returns null if valid, or an error message string if invalid.
    /// </summary>
    public static string? Validate(string? path)
    {
        // Null, empty and all-whitespace input all get the same prompt.
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Please choose a folder.";
        }

        // System folder guard
        string[] systemFolders =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        ];

        foreach (var sysFolder in systemFolders)
        {
            // Case-insensitive prefix match on the raw text, so any path beginning with one of
            // these folders is rejected. Special folders that resolve to an empty string are
            // skipped.
            if (!string.IsNullOrEmpty(sysFolder) && path.StartsWith(sysFolder, StringComparison.OrdinalIgnoreCase))
            {
                return "Cannot use a system folder as a sync root.\n" +
                       $"Choose a folder outside of {sysFolder}.";
            }
        }

        // UNC network path guard
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // Runs after the system-folder guard, so a UNC path that also matches a system-folder
            // prefix gets the system-folder message.
            return "UNC network paths (\\\\server\\share) are not supported as sync roots.\n" +
                   "Please choose a local folder.";
        }

        // Drive-root guard
        if (path.Length <= 3 && path.Length >= 2 && path[1] == ':')
        {
            // Matches "C:" or "C:\" (length 2–3 with a colon second). "C:\x" is longer and passes.
            return "Cannot use a drive root (e.g. C:\\) as a sync root.\n" +
                   "Please choose or create a subfolder.";
        }

        // Null means the path is accepted, and a non-null string is the message to show.
        return null;
    }
}
