using CommunityToolkit.Mvvm.ComponentModel;

namespace NorvoNo.UI.ViewModels;

/// <summary>
/// The upload shown in the main window's progress bar. ProgressFraction runs from 0 to 1.
/// </summary>
public sealed partial class ActiveUploadViewModel : ObservableObject
{
    public ActiveUploadViewModel(long jobId, string fileName, string teamId, long fileSizeBytes)
    {
        JobId = jobId;
        FileName = fileName;
        TeamId = teamId;
        FileSizeBytes = fileSizeBytes;
    }

    public long JobId { get; }

    public string FileName { get; }

    public string TeamId { get; }

    public long FileSizeBytes { get; }

    [ObservableProperty]
    private double _progressFraction;
}
