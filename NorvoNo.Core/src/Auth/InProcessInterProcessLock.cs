namespace NorvoNo.Core.Auth;

/// <summary>
/// The lock used when none spanning processes is injected. Every instance shares one semaphore,
/// so a token refresh and a login in this process never interleave.
/// </summary>
public sealed class InProcessInterProcessLock : IInterProcessLock
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public async Task<IAsyncDisposable> AcquireAsync(CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        return new Releaser();
    }

    private sealed class Releaser : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                Gate.Release();
            }

            return ValueTask.CompletedTask;
        }
    }
}
