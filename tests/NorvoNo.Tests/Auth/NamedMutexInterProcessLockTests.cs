/*
 * Tests that a second holder of the same named mutex cannot acquire it while the first holds it,
 * and can acquire it once the first releases it, even when the release runs on another thread.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorvoNo.Api;

namespace NorvoNo.Tests.Auth;

public class NamedMutexInterProcessLockTests
{
    [Fact]
    public async Task A_held_lock_makes_the_next_wait_end_in_cancellation_until_it_is_released()
    {
        // A fresh GUID per run keeps the name from clashing with other runs. The Local\ prefix
        // scopes it to the current session.
        var name = "Local\\NorvoNo.Tests." + Guid.NewGuid().ToString("N");
        var first = new NamedMutexInterProcessLock(name, NullLogger<NamedMutexInterProcessLock>.Instance);
        var second = new NamedMutexInterProcessLock(name, NullLogger<NamedMutexInterProcessLock>.Instance);

        var held = await first.AcquireAsync();
        using (var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
        {
            // The blocked wait must end with cancellation once its 300 ms token fires.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second.AcquireAsync(wait.Token));
        }

        // Released from whatever thread the caller resumed on.
        await Task.Run(async () => await held.DisposeAsync());
        using var again = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // After the release, the second holder must acquire within 10 seconds, and it releases
        // again at once.
        await (await second.AcquireAsync(again.Token)).DisposeAsync();
    }
}
