/*
 * Acquires a lock shared across processes, handing back an async-disposable handle for the hold.
 */
namespace NorvoNo.Core.Auth;

public interface IInterProcessLock
{
    Task<IAsyncDisposable> AcquireAsync(CancellationToken ct = default);
}
