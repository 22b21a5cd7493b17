/*
 * Builds sync root identifiers as provider, team and client segments joined by '!', and parses
 * them back. The provider GUID uses the "N" format (32 hex digits), and the team segment is
 * cleaned and, if needed, shortened so the whole identifier stays within 127 characters.
 */
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;
using NorvoNo.Core.Configuration;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Builds Cloud Files API sync root identifiers in the required
/// {ProviderId}!{TeamIdSanitized}!{ClientInstanceId} format.
/// </summary>
public static class SyncRootIdBuilder
{
    private const char Separator = '!';
    private const int MaxTotalLength = 127;
    private static readonly Regex SafeCharsRegex = new("[^A-Za-z0-9\\-_]", RegexOptions.Compiled);

    public static string Build(NorvoNoConfig config, string teamId)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);

        string provider = config.ProviderId.ToString("N");
        string client = config.ClientInstanceId;
        string team = SanitizeTeamId(teamId, provider, client);

        return $"{provider}{Separator}{team}{Separator}{client}";
    }

    public static string SanitizeTeamId(string teamId, string providerSegment, string clientSegment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);
        ArgumentException.ThrowIfNullOrWhiteSpace(providerSegment);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientSegment);

        // Each character outside letters, digits, '-' and '_' becomes '-', so '!' never reaches
        // the team segment; "Team A/B" becomes "Team-A-B".
        string sanitized = SafeCharsRegex.Replace(teamId, "-");
        sanitized = sanitized.Trim('-');

        if (sanitized.Length == 0)
            sanitized = "team";

        // Total syncRootId = provider + "!" + team + "!" + client must be <= 127.
        int fixedLength = providerSegment.Length + 1 + 1 + clientSegment.Length;
        // With a 32-character provider and a 36-character client, fixedLength is 70 and
        // maxTeamLength is 57.
        int maxTeamLength = MaxTotalLength - fixedLength;

        if (sanitized.Length <= maxTeamLength)
            return sanitized;

        // The hash is taken from the raw teamId, so two ids that clean to the same prefix still
        // get different suffixes.
        string hash = ComputeHash8(teamId);
        // With maxTeamLength 57, this gives a 48-character prefix, then "-" and 8 hex digits, for
        // 57 in total.
        int prefixLength = maxTeamLength - hash.Length - 1; // reserve "-" + hash

        string prefix = prefixLength > 0
            ? sanitized[..prefixLength]
            : string.Empty;

        if (prefix.Length == 0)
            return hash;

        return prefix + "-" + hash;
    }

    public static bool TryParse(
        string syncRootId,
        out string? providerId,
        out string? teamId,
        out string? clientInstanceId)
    {
        providerId = null;
        teamId = null;
        clientInstanceId = null;

        if (string.IsNullOrWhiteSpace(syncRootId))
            return false;

        var parts = syncRootId.Split(Separator);
        // Anything other than exactly three '!'-separated parts fails, and all three outputs stay
        // null.
        if (parts.Length != 3)
            return false;

        providerId = parts[0];
        teamId = parts[1];
        clientInstanceId = parts[2];
        return true;
    }

    public static string? GetTeamId(string syncRootId)
    {
        // A failed parse leaves team null, so callers get null.
        TryParse(syncRootId, out _, out var team, out _);
        return team;
    }

    private static string ComputeHash8(string input)
    {
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash)[..8].ToLowerInvariant();
    }
}
