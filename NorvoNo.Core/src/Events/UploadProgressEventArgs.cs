namespace NorvoNo.Core.Events;

/// <summary>
/// Event args for upload progress updates (emitted during multipart upload chunk processing).
/// </summary>
public sealed class UploadProgressEventArgs : EventArgs
{
    /// <summary>Database ID of the upload job.</summary>
    public long JobId { get; }

    /// <summary>Team owning this upload.</summary>
    public string TeamId { get; }

    /// <summary>Display name of the file being uploaded.</summary>
    public string FileName { get; }

    /// <summary>Bytes uploaded so far.</summary>
    public long BytesTransferred { get; }

    /// <summary>Total file size in bytes.</summary>
    public long TotalBytes { get; }

    /// <summary>Progress fraction from 0.0 to 1.0.</summary>
    public double Fraction => TotalBytes > 0 ? (double)BytesTransferred / TotalBytes : 0.0;

    /// <summary>
    /// Values are stored as given; nothing checks that BytesTransferred is within 0..TotalBytes, so
    /// Fraction can fall outside 0.0 to 1.0.
    /// </summary>
    public UploadProgressEventArgs(long jobId, string teamId, string fileName, long bytesTransferred, long totalBytes)
    {
        JobId            = jobId;
        TeamId           = teamId;
        FileName         = fileName;
        BytesTransferred = bytesTransferred;
        // A TotalBytes of 0 gives a Fraction of 0.0 rather than dividing by zero; for example, 512
        // of 2048 bytes gives 0.25.
        TotalBytes       = totalBytes;
    }
}
