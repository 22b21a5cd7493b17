namespace NorvoNo.Core.Events;

/// <summary>
/// Event args for a file upload that has started.
/// </summary>
public sealed class UploadStartedEventArgs : EventArgs
{
    /// <summary>Database ID of the upload job.</summary>
    public long JobId { get; }

    /// <summary>Team owning this upload.</summary>
    public string TeamId { get; }

    /// <summary>Display name of the file being uploaded.</summary>
    public string FileName { get; }

    /// <summary>Total file size in bytes.</summary>
    public long FileSizeBytes { get; }

    /// <summary>
    /// Arguments are stored unchecked, so a null name or a negative size passes straight through to
    /// subscribers.
    /// </summary>
    public UploadStartedEventArgs(long jobId, string teamId, string fileName, long fileSizeBytes)
    {
        JobId         = jobId;
        TeamId        = teamId;
        FileName      = fileName;
        FileSizeBytes = fileSizeBytes;
    }
}
