/*
 * Tests AuthCredentialSlots, which stores an access token, a refresh token and an expiry in a
 * credential store and reads them back as one snapshot. Clearing only happens when the given
 * refresh token matches the stored one, and a later write without a refresh token or expiry
 * removes the ones left by an earlier session.
 */
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Testing;

namespace NorvoNo.Tests;

public class AuthCredentialSlotsTests
{
    [Fact]
    public async Task Write_read_and_clear_only_on_matching_refresh_token()
    {
        var store = new InMemoryCredentialStore();
        // A fixed expiry lets the read snapshot be compared for exact equality.
        var expires = new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
        await AuthCredentialSlots.WriteAsync(store, new AuthCredentialSnapshot("access", "refresh", expires), default);

        var read = await AuthCredentialSlots.ReadAsync(store, default);
        Assert.Equal(new AuthCredentialSnapshot("access", "refresh", expires), read);

        // A refresh token that does not match clears nothing and returns false.
        Assert.False(await AuthCredentialSlots.ClearIfRefreshTokenAsync(store, "other", default));
        // The access token sits in the store's default API key slot.
        Assert.Equal("access", await store.GetApiKeyAsync(ICredentialStore.DefaultApiKeyId));

        // A matching refresh token clears all three values.
        Assert.True(await AuthCredentialSlots.ClearIfRefreshTokenAsync(store, "refresh", default));
        Assert.Equal(new AuthCredentialSnapshot(null, null, null), await AuthCredentialSlots.ReadAsync(store, default));
    }

    [Fact]
    public async Task Writing_an_api_key_removes_an_earlier_sessions_refresh_and_expiry()
    {
        var store = new InMemoryCredentialStore();
        await AuthCredentialSlots.WriteAsync(store, new AuthCredentialSnapshot("a", "r", DateTimeOffset.UtcNow), default);
        await AuthCredentialSlots.WriteAsync(store, new AuthCredentialSnapshot("key", null, null), default);

        // The read finds no refresh token and no expiry, so the earlier r and its expiry were
        // removed by the second write.
        Assert.Equal(new AuthCredentialSnapshot("key", null, null), await AuthCredentialSlots.ReadAsync(store, default));
    }
}
