using Microsoft.Extensions.Logging;

namespace NorvoNo.Core.Sync;

public sealed partial class UploadPipeline
{
    /// <summary>
    /// Runs one dequeued job as <see cref="ProcessNextAsync"/> does, then returns the slot the run
    /// loop took for it to the semaphore it was taken from, on every path.
    /// </summary>
    private async Task ProcessJobConcurrentAsync(UploadJob job, SemaphoreSlim slot, CancellationToken ct)
    {
        try
        {
            await PublishQueueDepthAsync().ConfigureAwait(false);
            await ProcessDequeuedAsync(job, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown: the job is back in the queue as pending, or failed if that was its last attempt.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Upload job {JobId} could not be processed", job.Id);
        }
        finally
        {
            try
            {
                slot.Release();
            }
            catch (ObjectDisposedException)
            {
                // The pipeline was disposed meanwhile, and its semaphore with it.
            }

            await PublishQueueDepthAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Tells subscribers how many jobs are pending or in progress.</summary>
    private async Task PublishQueueDepthAsync()
    {
        if (_eventBus is null) return;
        try
        {
            var jobs = await _queue.GetPendingAsync().ConfigureAwait(false);
            _eventBus.PublishQueueDepthChanged(jobs.Count(j => j.State != UploadJobState.Failed));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the upload queue depth");
        }
    }
}
