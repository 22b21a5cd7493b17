using NorvoNo.Core.Models;

namespace NorvoNo.Core.Onboarding;

public sealed record TeamStatus(Team Team, bool IsMounted, string? LocalPath);

public sealed record OnboardingStatus(bool IsAuthenticated, int MountedTeamCount, IReadOnlyList<TeamStatus> Teams);
