using NorvoNo.Core.Abstractions;

namespace NorvoNo.Core.Configuration;

/// <summary>
/// One-shot helper that surfaces a security warning toast the first time the
/// credential fallback activates.
/// </summary>
public static class CredentialFallbackWarner
{
    /// <summary>
    /// Checks whether the warning has been shown; if not, shows it once and
    /// persists the flag.
    /// </summary>
    public static async Task HandleFallbackAsync(
        IConfigService configService,
        IToastNotificationService toast,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configService);
        ArgumentNullException.ThrowIfNull(toast);

        // The flag is read from the saved config, so the one-time guarantee holds across restarts,
        // not just within one run.
        var config = await configService.GetConfigAsync(ct).ConfigureAwait(false);
        if (config.HasWarnedAboutCredentialFallback)
            return;

        // Two concurrent calls can both read the flag as false before either saves, so the toast
        // may appear twice.
        toast.ShowSecurityWarning(
            "NorvoNo - Credential Storage Notice",
            "Your API key could not be encrypted per-user (Windows Home or non-domain " +
            "machine). It is stored in a way that local administrators can access. " +
            "Contact your IT administrator if this is a shared machine.");

        // The flag is saved only after the toast call returns; if the save fails or is cancelled,
        // the warning shows again on the next fallback.
        var updated = config with { HasWarnedAboutCredentialFallback = true };
        await configService.SaveConfigAsync(updated, ct).ConfigureAwait(false);
    }
}
