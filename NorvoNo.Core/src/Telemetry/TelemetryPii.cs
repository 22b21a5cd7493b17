using System.Security.Cryptography;
using System.Text;

namespace NorvoNo.Core.Telemetry;

/// <summary>
/// Utilities for sanitizing PII (Personally Identifiable Information) in telemetry.
/// Files in enterprise environments often contain names and financial data.
/// These helpers reduce identification risk while maintaining enough detail for debugging.
/// </summary>
public static class TelemetryPii
{
    /// <summary>
    /// Hashes a file name to 8 hex characters (not reversible).
    /// Useful for identifying the same file across events without revealing actual name.
    /// </summary>
    public static string HashFileName(string fileName)
    {
        // Null or empty input gets a fixed placeholder rather than a hash of the empty string.
        if (string.IsNullOrEmpty(fileName))
            return "00000000";

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(fileName));
        // Only the first 4 bytes (8 hex chars) are kept, so different names can collide. The
        // output is lower-cased to match other hex ids.
        return Convert.ToHexString(hash)[..8].ToLowerInvariant();
    }

    /// <summary>
    /// Extracts the file extension (.docx, .xlsx, .pdf) without exposing the full name.
    /// Critical for diagnosing file-type-specific issues.
    /// </summary>
    public static string GetExtension(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return string.Empty;
        // A name with no dot gives an empty string; only the last extension is kept, so "a.tar.gz"
        // gives ".gz".
        return Path.GetExtension(fileName).ToLowerInvariant();
    }

    /// <summary>
    /// Sanitizes a file path: keeps depth (number of levels) and hash of final name, not absolute path.
    /// Useful for pattern analysis without exposing directory structure.
    /// </summary>
    /// <example>
    /// C:\Users\user\Documents\contrato.docx
    /// → depth=5 hash=a7f3c2d1 ext=.docx
    /// </example>
    public static string SanitizePath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return "empty";

        // Splits on both separator kinds and drops empty pieces, so "C:\a\\b.txt" gives depth 3.
        var parts = path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar,
                              StringSplitOptions.RemoveEmptyEntries);
        var depth = parts.Length;

        // parts can be empty only for paths made entirely of separators, such as "\\"; then the
        // raw path is hashed.
        var fileName = parts.Length > 0 ? parts[^1] : path;
        return $"depth={depth} hash={HashFileName(fileName)} ext={GetExtension(fileName)}";
    }
}
