namespace NorvoNo.UI.ViewModels;

/// <summary>
/// One waiting upload in the main window's queue preview.
/// </summary>
public sealed record QueueItemViewModel(long Id, string OriginalName, string TeamId, long FileSize);
