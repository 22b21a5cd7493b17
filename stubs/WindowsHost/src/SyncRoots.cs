// Stands in for Windows: the system's list of registered sync roots (StorageProviderSyncRootManager)
// is a per-user file here, shared by every process of the user.
namespace NorvoNo.Interop;

internal static class SyncRoots
{
    public const string FileName = "sync-roots.json";

    public sealed record Registration(string Path);

    public static Dictionary<string, Registration> ReadAll() => UserFiles.Read<Registration>(FileName);

    /// <summary>The registered root that holds <paramref name="path"/> (or is it), else null.</summary>
    public static string? FindRootOf(string path)
    {
        var full = Normalise(path);
        foreach (var registration in ReadAll().Values)
        {
            var root = Normalise(registration.Path);
            if (full == root || full.StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return root;
        }
        return null;
    }

    public static string Normalise(string path) =>
        System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
}
