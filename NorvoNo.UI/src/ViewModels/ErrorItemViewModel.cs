namespace NorvoNo.UI.ViewModels;

/// <summary>
/// One failed upload in the main window's error list. A record, so a row is removed by value.
/// </summary>
public sealed record ErrorItemViewModel(
    long JobId,
    string FileName,
    string TeamId,
    string ErrorMessage,
    bool IsPermanent,
    int Attempts,
    DateTimeOffset HappenedAt);
