using NorvoNo.Core.Auth;
using Microsoft.Extensions.Logging;

namespace NorvoNo.Api;

/// <summary>
/// An <see cref="IInterProcessLock"/> over a named system mutex, so the processes of one user
/// (the CLI and the tray app) never refresh or replace the stored tokens at the same time.
/// </summary>
/// <remarks>
/// A mutex belongs to the thread that acquired it, while callers await across threads, so each
/// hold gets its own thread that acquires, waits for the release and releases. The name's
/// <c>Local\</c> prefix means the Windows logon session; elsewhere a session is one terminal, so
/// there the mutex is scoped to the current user instead.
/// </remarks>
public sealed class NamedMutexInterProcessLock : IInterProcessLock
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);

    private readonly string _name;
    private readonly ILogger<NamedMutexInterProcessLock> _logger;

    public NamedMutexInterProcessLock(string name, ILogger<NamedMutexInterProcessLock> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _name = name;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Waits for the lock; cancelling the wait throws <see cref="OperationCanceledException"/>.</summary>
    public Task<IAsyncDisposable> AcquireAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var hold = new Hold(this);
        var thread = new Thread(() => hold.Run(ct)) { IsBackground = true, Name = "NorvoNo auth lock" };
        thread.Start();
        return hold.Acquired.Task;
    }

    private Mutex OpenMutex()
    {
        var name = _name;
        foreach (var prefix in new[] { "Local\\", "Global\\" })
        {
            if (name.StartsWith(prefix, StringComparison.Ordinal))
            {
                name = name[prefix.Length..];
            }
        }

        return new Mutex(name, new NamedWaitHandleOptions
        {
            CurrentUserOnly = true,
            CurrentSessionOnly = OperatingSystem.IsWindows(),
        });
    }

    private sealed class Hold : IAsyncDisposable
    {
        private readonly NamedMutexInterProcessLock _owner;
        private readonly ManualResetEventSlim _release = new(false);
        private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Hold(NamedMutexInterProcessLock owner) => _owner = owner;

        public TaskCompletionSource<IAsyncDisposable> Acquired { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Run(CancellationToken ct)
        {
            var owned = false;
            try
            {
                using var mutex = _owner.OpenMutex();
                // Waits in short slices: a named mutex cannot be waited on together with the
                // cancellation handle on every platform.
                while (!owned && !ct.IsCancellationRequested)
                {
                    try
                    {
                        owned = mutex.WaitOne(PollInterval);
                    }
                    catch (AbandonedMutexException)
                    {
                        // A process ended while holding it; the lock is ours now.
                        owned = true;
                        _owner._logger.LogWarning("The auth lock {Name} was abandoned by another process; taking it over", _owner._name);
                    }
                }

                if (!owned)
                {
                    Acquired.TrySetCanceled(ct);
                    return;
                }

                Acquired.TrySetResult(this);
                _release.Wait();
                mutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                Acquired.TrySetException(ex);
            }
            finally
            {
                _release.Dispose();
                _exited.TrySetResult();
            }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                _release.Set();
            }
            catch (ObjectDisposedException)
            {
                // Already released.
            }

            await _exited.Task.ConfigureAwait(false);
        }
    }
}
