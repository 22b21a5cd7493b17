namespace NorvoNo.Core.Events;

/// <summary>
/// Event args for a successfully completed file upload.
/// </summary>
public sealed class UploadCompletedEventArgs : EventArgs
{
    /// <summary>Database ID of the upload job.</summary>
    public long JobId { get; }

    /// <summary>Team owning this upload.</summary>
    public string TeamId { get; }

    /// <summary>Display name of the uploaded file.</summary>
    public string FileName { get; }

    /// <summary>Server-assigned ID of the created file node.</summary>
    public string NewItemId { get; }

    /// <summary>Time elapsed from upload start to completion (excluding retries).</summary>
    public TimeSpan Duration { get; }

    /// <summary>
    /// Duration is stored exactly as the caller measured it; this class does not compute or
    /// validate it.
    /// </summary>
    public UploadCompletedEventArgs(long jobId, string teamId, string fileName, string newItemId, TimeSpan duration)
    {
        JobId      = jobId;
        TeamId     = teamId;
        FileName   = fileName;
        NewItemId  = newItemId;
        Duration   = duration;
    }
}
