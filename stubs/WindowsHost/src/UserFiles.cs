// Stands in for Windows: the per-user stores Windows keeps (Credential Manager, the sync-root
// registrations) become files in the user's application-data folder, readable only by the user.
using System.Text.Json;

namespace NorvoNo.Interop;

internal static class UserFiles
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The folder the program keeps its per-user state in (Program.cs uses the same).</summary>
    public static string AppDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Evmeto", "Files");

    public static Dictionary<string, T> Read<T>(string fileName)
    {
        var path = Path.Combine(AppDataFolder, fileName);
        if (!File.Exists(path)) return new Dictionary<string, T>(StringComparer.Ordinal);
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<Dictionary<string, T>>(stream)
               ?? new Dictionary<string, T>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Writes the whole map to a new file of mode 600 and renames it over the old one, so a reader in
    /// another process sees either the old or the new content.
    /// </summary>
    public static void Write<T>(string fileName, Dictionary<string, T> values)
    {
        Directory.CreateDirectory(AppDataFolder);
        var path = Path.Combine(AppDataFolder, fileName);
        var temp = path + "." + Environment.ProcessId + ".tmp";
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temp, options))
        {
            JsonSerializer.Serialize(stream, values, Indented);
        }
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Serialises read-modify-write of the files between processes of this user.</summary>
    public static IDisposable Lock(string fileName)
    {
        Directory.CreateDirectory(AppDataFolder);
        var lockPath = Path.Combine(AppDataFolder, fileName + ".lock");
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 100)
            {
                Thread.Sleep(20);
            }
        }
    }
}
