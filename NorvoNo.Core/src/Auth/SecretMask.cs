using System.Net.Http.Headers;

namespace NorvoNo.Core.Auth;

/// <summary>
/// Formats sensitive credential strings for diagnostics so length is visible but content is never
/// emitted — <c>Debug.WriteLine</c> on an <see cref="AuthenticationHeaderValue"/> prints the live
/// token verbatim, which is exactly what this is for preventing.
/// </summary>
public static class SecretMask
{
    /// <summary>
    /// Returns <c>***(len=N)</c>, or <c>(empty)</c> when <paramref name="secret"/> is null/empty.
    /// </summary>
    public static string Describe(string? secret)
        => string.IsNullOrEmpty(secret) ? "(empty)" : $"***(len={secret.Length})";
}
