using CommunityToolkit.Mvvm.ComponentModel;

namespace NorvoNo.UI.ViewModels;

/// <summary>
/// Upload progress of one team in the main window: the bytes of the uploads started since the row
/// was last idle, the bytes sent of them, and how many are still in flight. The row is active
/// while an upload is in flight; a new upload on an idle row starts a fresh tally.
/// </summary>
public sealed partial class TeamProgressRowViewModel : ObservableObject
{
    public string TeamId { get; init; } = string.Empty;

    public string TeamName { get; init; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressFraction))]
    private long _totalBytes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressFraction))]
    private long _transferredBytes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    private int _uploadsInFlight;

    public bool IsActive => UploadsInFlight > 0;

    public double ProgressFraction => TotalBytes <= 0 ? 0 : Math.Min(1.0, (double)TransferredBytes / TotalBytes);

    public void AddUpload(long bytes)
    {
        if (UploadsInFlight == 0)
        {
            TotalBytes = 0;
            TransferredBytes = 0;
        }

        UploadsInFlight++;
        TotalBytes += bytes;
    }

    public void UpdateProgress(long deltaBytes) => TransferredBytes += deltaBytes;

    public void RemoveUpload()
    {
        if (UploadsInFlight > 0)
        {
            UploadsInFlight--;
        }
    }
}
