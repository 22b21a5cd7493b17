namespace NorvoNo.Core.Sync;

/// <summary>
/// Provides pure utility methods for path validation and parent directory resolution
/// used during sync operations.
/// </summary>
public static class SyncPathHelper
{
    /// <summary>
    /// Checks whether the given relative path escapes the sync root using path traversal.
    /// </summary>
    /// <param name="relativePath">The relative path (may contain backslashes, forward slashes, or ".." segments).</param>
    /// <param name="syncRootPath">The absolute sync root directory path.</param>
    /// <returns><see langword="true"/> if the resolved path is outside the sync root or cannot be resolved; otherwise <see langword="false"/>.</returns>
    public static bool IsPathOutsideSyncRoot(string relativePath, string syncRootPath)
    {
        // An empty relative path resolves to the root itself, which counts as inside.
        if (string.IsNullOrEmpty(relativePath))
            return false;

        if (string.IsNullOrEmpty(syncRootPath))
            return true;

        // Trailing separators are stripped and one is appended so "C:\Sync" does not match a
        // sibling such as "C:\Sync2\x".
        var rootSpan = syncRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).AsSpan();
        string rootWithSeparator = string.Concat(rootSpan, new ReadOnlySpan<char>(in Path.DirectorySeparatorChar));

        try
        {
            string fullPath = Path.GetFullPath(Path.Combine(syncRootPath, relativePath));
            string syncRootWithSeparator = Path.GetFullPath(rootWithSeparator);

            // Case-insensitive compare matches Windows paths; the relative path resolving to
            // exactly the root has no trailing separator and reports as outside.
            return !fullPath.StartsWith(syncRootWithSeparator, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure to resolve the path is treated as outside, so invalid input is rejected
            // rather than allowed.
            return true;
        }
    }

    /// <summary>
    /// Checks whether an absolute file path resides under the sync root directory.
    /// </summary>
    /// <param name="absoluteFilePath">Absolute path to a file on disk.</param>
    /// <param name="syncRootPath">The absolute sync root directory path.</param>
    /// <returns><see langword="true"/> if the file path is under the sync root; otherwise <see langword="false"/>.</returns>
    public static bool IsAbsolutePathUnderRoot(string absoluteFilePath, string syncRootPath)
    {
        if (string.IsNullOrEmpty(absoluteFilePath) || string.IsNullOrEmpty(syncRootPath))
            return false;

        try
        {
            var rootSpan = syncRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).AsSpan();
            string withSeparator = Path.GetFullPath(string.Concat(rootSpan, new ReadOnlySpan<char>(in Path.DirectorySeparatorChar)));

            // The file path is normalised too, so ".." segments in it cannot pass the prefix
            // check.
            return Path.GetFullPath(absoluteFilePath).StartsWith(withSeparator, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Extracts the parent directory from a backslash-separated relative path.
    /// </summary>
    /// <param name="relativePath">A relative path using backslash as separator, e.g. "Projects\A\file.txt".</param>
    /// <returns>The parent path, e.g. "Projects\A" for "Projects\A\file.txt", or an empty string for top-level items.</returns>
    public static string GetParentRelativePath(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
            return string.Empty;

        // Both separators are normalised first so Path.GetDirectoryName splits correctly on any
        // platform; the result is converted back to backslashes, e.g. "Projects/A/f.txt" gives
        // "Projects\A".
        var normalized = relativePath.Replace('\\', Path.DirectorySeparatorChar)
                                     .Replace('/', Path.DirectorySeparatorChar);

        var parent = Path.GetDirectoryName(normalized);

        return (parent ?? string.Empty).Replace(Path.DirectorySeparatorChar, '\\');
    }

    /// <summary>
    /// Absolute local path of a backslash-separated relative path under the sync root, with the
    /// separators of the platform it runs on.
    /// </summary>
    public static string ToLocalPath(string syncRootPath, string relativePath)
        => Path.Combine(syncRootPath, relativePath.Replace('\\', Path.DirectorySeparatorChar));

    /// <summary>
    /// Moves a file or folder of the sync root to a new relative path; nothing happens when the
    /// source is absent or another entry already holds the target.
    /// </summary>
    public static void MoveLocalEntry(string syncRootPath, string fromRelativePath, string toRelativePath)
    {
        var from = ToLocalPath(syncRootPath, fromRelativePath);
        var to = ToLocalPath(syncRootPath, toRelativePath);
        if (Path.Exists(to) && !string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return;
        if (File.Exists(from)) File.Move(from, to);
        else if (Directory.Exists(from)) Directory.Move(from, to);
    }

    /// <summary>
    /// Determines whether two relative paths share the same parent directory.
    /// </summary>
    public static bool HaveSameParent(string path1, string path2)
        => string.Equals(
            GetParentRelativePath(path1),
            GetParentRelativePath(path2),
            StringComparison.OrdinalIgnoreCase);
}
