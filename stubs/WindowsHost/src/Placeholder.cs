// Stands in for Windows: what the Cloud Files filter records for a placeholder (its identity blob,
// in-sync state, whether its content is on disk, its pin state) is kept here in extended
// attributes of the file or folder itself.
namespace NorvoNo.Interop;

internal static class Placeholder
{
    private const string IdentityAttr = "user.norvono.identity";
    private const string InSyncAttr = "user.norvono.in-sync";
    private const string HydratedAttr = "user.norvono.hydrated";
    private const string PinAttr = "user.norvono.pin";
    // Last write time and size of the content when it was last in sync, so a later write by
    // someone else can be told apart from the stand-in's own changes.
    private const string SyncedStampAttr = "user.norvono.synced";

    public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>A file or folder is a placeholder once it carries an identity.</summary>
    public static bool IsPlaceholder(string path)
    {
        try { return Exists(path) && Xattr.Get(path, IdentityAttr) is not null; }
        catch (IOException) { return false; }
    }

    public static byte[] GetIdentity(string path) => Xattr.Get(path, IdentityAttr) ?? [];

    /// <summary>Writes the identity; a connected root's filter knows the placeholder by it from then on.</summary>
    public static void SetIdentity(string path, byte[] identity)
    {
        Xattr.Set(path, IdentityAttr, identity);
        CldApi.CldApiClient.Remember(path, identity);
    }

    public static bool IsHydrated(string path) => Xattr.GetString(path, HydratedAttr) != "0";

    public static void SetHydrated(string path, bool hydrated) => Xattr.Set(path, HydratedAttr, hydrated ? "1" : "0");

    public static bool IsInSync(string path) => Xattr.GetString(path, InSyncAttr) == "1";

    /// <summary>Marks the placeholder in sync and remembers its content's time and size as synced.</summary>
    public static void MarkInSync(string path)
    {
        Xattr.Set(path, InSyncAttr, "1");
        Xattr.Set(path, SyncedStampAttr, Stamp(path));
    }

    public static void MarkNotInSync(string path) => Xattr.Set(path, InSyncAttr, "0");

    /// <summary>True when the content changed since the placeholder was last marked in sync.</summary>
    public static bool ChangedSinceSync(string path) => Xattr.GetString(path, SyncedStampAttr) != Stamp(path);

    /// <summary>The content's last write time and size, as recorded when it is marked in sync.</summary>
    public static string Stamp(string path)
    {
        var info = new FileInfo(path);
        return Directory.Exists(path)
            ? "dir"
            : $"{info.LastWriteTimeUtc.Ticks}:{info.Length}";
    }

    public static string GetPinState(string path) => Xattr.GetString(path, PinAttr) ?? "Unspecified";

    public static void SetPinState(string path, string pinState) => Xattr.Set(path, PinAttr, pinState);
}
