/*
 * Upload job queue contract. Enqueueing returns a long job id, and that id drives the later
 * MarkInProgress, MarkDone and MarkFailed calls. It also offers pending, recent-failure and
 * preview lists, counts for today, and removal of completed jobs older than a given age.
 */
namespace NorvoNo.Core.Sync;

public interface IUploadQueue
{
    Task<long> EnqueueAsync(UploadJob job, CancellationToken ct = default);
    Task<UploadJob?> DequeueNextAsync(CancellationToken ct = default);
    Task MarkInProgressAsync(long jobId, CancellationToken ct = default);
    Task MarkDoneAsync(long jobId, CancellationToken ct = default);
    Task MarkFailedAsync(long jobId, string error, CancellationToken ct = default);
    Task<IReadOnlyList<UploadJob>> GetPendingAsync(CancellationToken ct = default);
    Task<IReadOnlyList<UploadJob>> GetRecentFailedAsync(int limit = 20, CancellationToken ct = default);
    Task<IReadOnlyList<UploadJob>> GetQueuePreviewAsync(int limit = 10, CancellationToken ct = default);
    Task ClearCompletedAsync(TimeSpan olderThan, CancellationToken ct = default);
    Task<int> GetDoneTodayCountAsync(CancellationToken ct = default);
    Task<long> GetBytesTransferredTodayAsync(CancellationToken ct = default);
    int MaxRetryAttempts { get; }
}

/// <summary>
/// Done and Failed line up with MarkDoneAsync and MarkFailedAsync; Hashing and Confirming sit
/// between Pending and Done.
/// </summary>
public enum UploadJobState { Pending, Hashing, Uploading, Confirming, Done, Failed }
