using System.Globalization;
using NorvoNo.Core.Abstractions;

namespace NorvoNo.Core.Auth;

/// <summary>
/// Maps an <see cref="AuthCredentialSnapshot"/> onto the three credential-store slots. It takes
/// no lock itself: callers hold <see cref="IInterProcessLock"/> around every use.
/// </summary>
public static class AuthCredentialSlots
{
    public static async Task<AuthCredentialSnapshot> ReadAsync(ICredentialStore store, CancellationToken ct)
    {
        var access = await store.GetApiKeyAsync(ICredentialStore.DefaultApiKeyId, ct).ConfigureAwait(false);
        var refresh = await store.GetApiKeyAsync(ICredentialStore.DefaultRefreshTokenId, ct).ConfigureAwait(false);
        var expiry = await store.GetApiKeyAsync(ICredentialStore.DefaultAccessTokenExpiryId, ct).ConfigureAwait(false);
        DateTimeOffset? expiresAt = DateTimeOffset.TryParse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
        return new AuthCredentialSnapshot(access, refresh, expiresAt);
    }

    /// <summary>Writes every slot; an absent value removes what an earlier session left there.</summary>
    public static async Task WriteAsync(ICredentialStore store, AuthCredentialSnapshot snapshot, CancellationToken ct)
    {
        await WriteSlotAsync(store, ICredentialStore.DefaultApiKeyId, snapshot.AccessToken, ct).ConfigureAwait(false);
        await WriteSlotAsync(store, ICredentialStore.DefaultRefreshTokenId, snapshot.RefreshToken, ct).ConfigureAwait(false);
        await WriteSlotAsync(store, ICredentialStore.DefaultAccessTokenExpiryId,
            snapshot.AccessTokenExpiresAt?.ToString("O", CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
    }

    public static Task ClearAsync(ICredentialStore store, CancellationToken ct) =>
        WriteAsync(store, new AuthCredentialSnapshot(null, null, null), ct);

    /// <summary>Clears the slots only while they still hold <paramref name="refreshToken"/>; returns whether it cleared.</summary>
    public static async Task<bool> ClearIfRefreshTokenAsync(ICredentialStore store, string refreshToken, CancellationToken ct)
    {
        var stored = await store.GetApiKeyAsync(ICredentialStore.DefaultRefreshTokenId, ct).ConfigureAwait(false);
        if (!string.Equals(stored, refreshToken, StringComparison.Ordinal))
        {
            return false;
        }

        await ClearAsync(store, ct).ConfigureAwait(false);
        return true;
    }

    private static Task WriteSlotAsync(ICredentialStore store, string id, string? value, CancellationToken ct) =>
        string.IsNullOrEmpty(value) ? store.DeleteAsync(id, ct) : store.SetApiKeyAsync(id, value, ct);
}
