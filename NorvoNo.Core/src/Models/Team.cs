namespace NorvoNo.Core.Models;

/// <summary>Team the current user has access to.</summary>
public sealed record Team(string Id, string Name, bool IsPersonal, string Role);
