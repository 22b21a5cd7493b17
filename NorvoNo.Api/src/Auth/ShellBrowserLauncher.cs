using System.ComponentModel;
using System.Diagnostics;

namespace NorvoNo.Core.Auth;

/// <summary>
/// Opens a URL in the user's default browser through the operating system shell
/// (<c>Process.Start</c> with shell execution; on Linux that runs <c>xdg-open</c>).
/// </summary>
public sealed class ShellBrowserLauncher : IBrowserLauncher
{
    /// <exception cref="ArgumentException">The URL is not an absolute http(s) URL.</exception>
    /// <exception cref="InvalidOperationException">No browser could be started.</exception>
    public void Open(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // Only web addresses are handed to the shell, which would otherwise run a file path.
        if (!url.IsAbsoluteUri || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("Only http and https addresses can be opened in the browser.", nameof(url));
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException("Could not open the default browser.", ex);
        }
    }
}
