namespace NorvoNo.Core.Auth;

/// <summary>
/// Opens the evmeto-api authorization URL in the user's external default browser. Abstracted
/// because the real implementation must go through <c>Process.Start</c> unconditionally — never
/// a WebView, never a "modal sign-in" dialog. Tests inject a fake that simply records the URL.
/// </summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// Must open the system default browser, not an embedded view, so the user signs in where their
    /// session and password manager live.
    /// </summary>
    void Open(Uri url);
}
