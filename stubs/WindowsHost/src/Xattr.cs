// Stands in for Windows: a Cloud Files placeholder keeps its identity and state inside the file
// system; here they are user.* extended attributes of the file, read and written through libc,
// so they move with the file on rename and every process sees them.
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NorvoNo.Interop;

internal static partial class Xattr
{
    private const int ENODATA = 61;

    [LibraryImport("libc", EntryPoint = "setxattr", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int SetXattr(string path, string name, byte[] value, nuint size, int flags);

    [LibraryImport("libc", EntryPoint = "getxattr", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint GetXattr(string path, string name, byte[]? value, nuint size);

    public static void Set(string path, string name, byte[] value)
    {
        if (SetXattr(path, name, value, (nuint)value.Length, 0) != 0)
            throw new IOException($"setxattr {name} failed: {new Win32Exception(Marshal.GetLastPInvokeError()).Message}");
    }

    public static void Set(string path, string name, string value) =>
        Set(path, name, System.Text.Encoding.UTF8.GetBytes(value));

    /// <summary>Returns null when the file has no such attribute.</summary>
    public static byte[]? Get(string path, string name)
    {
        while (true)
        {
            var size = GetXattr(path, name, null, 0);
            if (size < 0)
            {
                var errno = Marshal.GetLastPInvokeError();
                if (errno == ENODATA) return null;
                throw new IOException($"getxattr {name} failed: {new Win32Exception(errno).Message}");
            }
            var buffer = new byte[size];
            var read = GetXattr(path, name, buffer, (nuint)buffer.Length);
            // The value may have grown between the two calls; ask again then.
            if (read < 0 && Marshal.GetLastPInvokeError() == 34 /* ERANGE */) continue;
            if (read < 0)
            {
                var errno = Marshal.GetLastPInvokeError();
                if (errno == ENODATA) return null;
                throw new IOException($"getxattr {name} failed: {new Win32Exception(errno).Message}");
            }
            return buffer[..(int)read];
        }
    }

    public static string? GetString(string path, string name) =>
        Get(path, name) is { } bytes ? System.Text.Encoding.UTF8.GetString(bytes) : null;
}
