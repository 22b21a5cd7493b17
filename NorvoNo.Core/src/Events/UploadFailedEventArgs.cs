namespace NorvoNo.Core.Events;

/// <summary>
/// Event args for an upload that failed after all retries were exhausted.
/// </summary>
public sealed class UploadFailedEventArgs : EventArgs
{
    /// <summary>Database ID of the upload job.</summary>
    public long JobId { get; }

    /// <summary>Team owning this upload.</summary>
    public string TeamId { get; }

    /// <summary>Display name of the file that failed to upload.</summary>
    public string FileName { get; }

    /// <summary>Human-readable error message.</summary>
    public string ErrorMessage { get; }

    /// <summary>Whether this was a permanent failure (not retryable).</summary>
    public bool IsPermanent { get; }

    /// <summary>Number of attempts made (includes original attempt).</summary>
    public int Attempts { get; }

    /// <summary>
    /// Attempts counts the original try, so one retry gives 2; no range check is made, and
    /// ErrorMessage may be null.
    /// </summary>
    public UploadFailedEventArgs(
        long jobId,
        string teamId,
        string fileName,
        string errorMessage,
        bool isPermanent,
        int attempts)
    {
        JobId        = jobId;
        TeamId       = teamId;
        FileName     = fileName;
        ErrorMessage = errorMessage;
        IsPermanent  = isPermanent;
        Attempts     = attempts;
    }
}
