namespace NorvoNo.UI.ViewModels;

/// <summary>
/// A team that onboarding did not mount, with the reason shown on the last step.
/// </summary>
public sealed record SkippedTeamEntry(string TeamName, string Reason);
