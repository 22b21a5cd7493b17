namespace NorvoNo.Core.Auth;

/// <summary>
/// Thrown when the stored session can no longer be renewed silently and the user has to sign in again.
/// </summary>
public sealed class SessionExpiredException : Exception
{
    /// <summary>
    /// Used by the parameterless constructor, so a caller that needs no custom wording shows the
    /// user this sign-in prompt.
    /// </summary>
    public const string DefaultMessage = "Your Evmeto session has expired. Sign in again to continue.";

    public SessionExpiredException()
        : base(DefaultMessage)
    {
    }

    public SessionExpiredException(string message)
        : base(message)
    {
    }
}
